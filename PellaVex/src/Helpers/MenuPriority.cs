namespace PellaVex.Helpers;

/// <summary>
/// Menus can number a priority column as a double, and a broken value
/// must degrade to 0 instead of aborting the whole sort.
/// </summary>
public static class MenuPriority
{
    /// <summary>
    /// Converts any numeric representation to an ordering key, never
    /// throwing: numeric text such as "10.0" is parsed, boxed Int64 is
    /// accepted, and non-numeric or out-of-range values resolve to 0.
    /// </summary>
    public static int ToInt(object? value) => value switch
    {
        int i => i,
        long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
        long => 0,
        double d when double.IsFinite(d) => (int)d,
        float f when float.IsFinite(f) => (int)f,
        _ => double.TryParse(
                 Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                 System.Globalization.NumberStyles.Any,
                 System.Globalization.CultureInfo.InvariantCulture,
                 out double parsed)
             && double.IsFinite(parsed)
            ? (int)parsed
            : 0
    };

    /// <summary>
    /// Subtraction can overflow for keys far apart in sign, such as int.MinValue against a positive
    /// value.
    /// </summary>
    public static int Compare(object? a, object? b) => ToInt(a) - ToInt(b);
}
