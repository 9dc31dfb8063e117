/*
 * Works out the running app's version string and turns free-form version text into a dotted
 * numeric form, with "0.0.0" as the fallback for anything that cannot be read. Ordering is
 * delegated to VersionCompare from the update library, so the menu title and the updater agree on
 * version numbers.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using SytaNorUpdate;

namespace PellaVex.Services;

/// <summary>本機版本(menu title + updater 比對)。</summary>
public static class AppVersion
{
    /// <summary>
    /// Finds the first run of one to four dot-separated number groups anywhere in the text; for
    /// example, "v0.5.3+abc" yields "0.5.3".
    /// </summary>
    private static readonly Regex Semver = new(@"\d+(?:\.\d+){0,3}", RegexOptions.CultureInvariant);

    public static string MenuTitle => "MineTix POSv8 ( v" + Current + " )";

    /// <summary>優先 InformationalVersion;否則 assembly Version。</summary>
    public static string Current
    {
        get
        {
            var attr = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            var fromAttr = ExtractSemver(attr?.InformationalVersion);
            if (fromAttr != "0.0.0")
                return fromAttr;
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : v.ToString(3);
        }
    }

    /// <summary>
    /// 比對 local vs remote,取較新的版本字串。
    /// </summary>
    public static string ChooseNewer(string local, string remote)
    {
        var l = ExtractSemver(local);
        var r = ExtractSemver(remote);
        // On a tie the normalized local string is returned.
        return Compare(l, r) >= 0 ? l : r;
    }

    public static int Compare(string a, string b) => VersionCompare.Compare(a, b);

    public static string ExtractSemver(string? value)
    {
        var m = Semver.Match(value ?? "");
        return m.Success ? m.Value : "0.0.0";
    }

    public static string ReadRemote(JsonElement response)
    {
        if (response.ValueKind == JsonValueKind.String)
            return ExtractSemver(response.GetString());
        if (response.ValueKind == JsonValueKind.Number)
            return ExtractSemver(response.ToString());
        if (response.ValueKind == JsonValueKind.Object)
        {
            // Keys are tried in this order and the first one present wins, even if its value
            // contains no digits and so gives "0.0.0".
            foreach (var key in new[] { "version", "win", "v", "app" })
            {
                if (response.TryGetProperty(key, out var v))
                {
                    var s = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
                    return ExtractSemver(s);
                }
            }
        }
        return "0.0.0";
    }
}
