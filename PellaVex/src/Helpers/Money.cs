namespace PellaVex.Helpers;

/// <summary>
/// Monetary rounding that telescopes into an order's invoice total: an item
/// total rounded here and a tax rounded here add up to exactly the total,
/// where naive floating-point sums drift to 12.500000000000002.
/// </summary>
public static class Money
{
    /// <summary>
    /// Midpoints round away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>"RM 12.50": the operator's primary charge label, invariant decimal point.</summary>
    public static string FormatRm(decimal value)
        => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"RM {Round2(value):0.00}");
}
