using System.Windows.Media;

namespace PellaVex.Helpers;

public static partial class TableTextColors
{
    /// <summary>The card's default name colour, used when no colour is set.</summary>
    private const string DefaultColor = "#1F2A33";

    public static Brush? Brush(string? value)
    {
        var hex = Normalize(value);
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex == "" ? DefaultColor : hex));
        brush.Freeze();
        return brush;
    }
}
