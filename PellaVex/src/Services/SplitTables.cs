using System.Linq;
using System.Globalization;

namespace PellaVex.Services;

/// <summary>
/// Split virtual tables. They occupy virtual ids 100001-100003. Their occupancy is stored under the
/// reserved names "SplitHoldA" / "SplitHoldB" / "SplitHoldC"; the persisted slot names are
/// "Split1", "Split2", "Split3".
/// </summary>
public static class SplitTables
{
    /// <summary>
    /// Virtual ids sit far above normal table ids so the two ranges don't overlap.
    /// </summary>
    public static bool IsId(int id) => id is >= 100001 and <= 100003;
    public static string DisplayName(int index) =>
        "Split " + (index + 1).ToString(CultureInfo.InvariantCulture);

    public const int Count = 3;
    public static readonly int[] Ids = [100001, 100002, 100003];

    /// <summary>
    /// Any index other than 0 or 1, including out-of-range ones, maps to the third hold name.
    /// </summary>
    public static string HoldName(int index) => index switch
    {
        0 => "SplitHoldA",
        1 => "SplitHoldB",
        _ => "SplitHoldC",
    };

    /// <summary>Persisted POS_Table name for slot N.</summary>
    public static string InternalName(int number) =>
        "Split" + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>Last visible-slot number for this POS start point, e.g. start 3, count 3 => 3–5.</summary>
    public static int EndNumber(int startFrom, int count)
        => startFrom + Math.Max(count, 0) - 1;

    /// <summary>Highest table number found in the digits of the given table names, or 0.</summary>
    public static int MaxTableNo(IEnumerable<string?> names)
    {
        var max = 0;
        foreach (var name in names)
        {
            // All digits in a name are joined, so "T1-2" reads as 12; names with no digits fail to
            // parse and are skipped.
            var digits = new string((name ?? "").Where(char.IsDigit).ToArray());
            // Digit strings too long for int fail TryParse and are ignored instead of overflowing.
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > max)
                max = value;
        }
        return max;
    }
}
