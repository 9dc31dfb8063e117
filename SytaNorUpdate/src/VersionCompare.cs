using System.Globalization;
using System.Text.RegularExpressions;

namespace SytaNorUpdate;

public static partial class VersionCompare
{
    private static readonly Regex Semver = SemverRegex();

    /// <summary>
    /// Compares numerically part by part, padding missing parts with zero, so "1.2" equals "1.2.0"
    /// and "1.10" is newer than "1.9".
    /// </summary>
    public static int Compare(string a, string b)
    {
        var va = Parts(Extract(a));
        var vb = Parts(Extract(b));
        var max = Math.Max(va.Length, vb.Length);
        for (var i = 0; i < max; i++)
        {
            var x = i < va.Length ? va[i] : 0;
            var y = i < vb.Length ? vb[i] : 0;
            if (x != y)
            {
                return x < y ? -1 : 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Takes the first run of up to four dot-separated numbers, so "v2.3.1-beta" gives "2.3.1";
    /// with no digits it gives "0.0.0".
    /// </summary>
    public static string Extract(string value)
    {
        var match = Semver.Match(value ?? "");
        return match.Success ? match.Value : "0.0.0";
    }

    /// <summary>
    /// A part that overflows int parses as zero.
    /// </summary>
    private static int[] Parts(string version) =>
        version.Split('.').Select(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();

    [GeneratedRegex(@"\d+(?:\.\d+){0,3}", RegexOptions.CultureInvariant)]
    private static partial Regex SemverRegex();
}
