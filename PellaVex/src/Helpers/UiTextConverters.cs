/*
 * WPF binding converters for numeric subtraction clamped at zero, boolean inversion, holiday-date
 * membership, localized text lookup through UiText, and combining flags into a menu image band
 * through PosLayout.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PellaVex.Helpers;

public sealed class SubtractConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double is used; any other value counts as 0.
        var n = value is double d ? d : 0d;
        var sub = 0d;
        // A string parameter is parsed with invariant culture, so "12.5" works in every locale; an
        // unparseable one leaves sub at 0.
        if (parameter is string s) double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sub);
        else if (parameter is double dp) sub = dp;
        // For a value of 300 and the parameter "40" the result is 260; 30 minus 40 clamps to 0.
        return Math.Max(0, n - sub);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? !b : false;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? !b : false;
}

/// <summary>날짜가 주말/공휴일 날짜 목록에 포함되면 true</summary>
public sealed class IsHolidayDateConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 || values[0] is not DateTime dt)
            return false;
        // The list must hold dates as yyyy-MM-dd strings; the time part of the bound DateTime is
        // ignored.
        var iso = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return values[1] is IEnumerable<string> list && list.Contains(iso);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class LocConverter : IValueConverter
{
    public LocConverter() { }
    public LocConverter(bool upper) => Upper = upper;

    public bool Upper { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var lang = value as string;
        // Takes the language code from the bound value and the key from the parameter; a null or
        // unknown code resolves to English inside UiText.T.
        var s = UiText.T(lang!, parameter as string);
        if (Upper) return s.ToUpperInvariant();
        return s;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class CompactMenuBandConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var rc = values.Length > 0 && values[0] is true;
        var customer = values.Length > 1 && values[1] is true;
        // Tablet mode needs both the third and the fourth values to be true; fewer than four
        // values means false.
        var tablet = values.Length > 3
                     && values[2] is true
                     && values[3] is true;
        return PosLayout.MenuImageBand(rc, customer, tablet);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
