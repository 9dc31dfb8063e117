using System.Globalization;

namespace PellaVex.Helpers;

/// <summary>
/// The colours a table's name can be shown in, stored as "#RRGGBB"; "" means the default colour.
/// </summary>
public static partial class TableTextColors
{
    public static IReadOnlyList<string> Choices { get; } =
    [
        "", "#DC2626", "#EA580C", "#CA8A04", "#16A34A", "#0891B2", "#2563EB", "#7C3AED", "#DB2777", "#6B7280",
    ];

    /// <summary>"#rgb", "rrggbb" and "#RRGGBB" become "#RRGGBB"; anything else is "".</summary>
    public static string Normalize(string? value)
    {
        var hex = (value ?? "").Trim().TrimStart('#');
        if (hex.Length == 3)
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#" + hex.ToUpperInvariant()
            : "";
    }

    public static bool HasColor(string? value) => Normalize(value) != "";
}
