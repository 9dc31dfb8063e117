using PellaVex.Models;

namespace PellaVex.Helpers;

public static class MenuNames
{
    /// <summary>
    /// The name shown on a menu tile: the chosen language's own field
    /// first (ITEM_NAME_KR/CN), the resolved name otherwise.
    /// </summary>
    public static string Display(MenuItem? item, string lang)
    {
        if (item is null)
        {
            return "";
        }

        // Language codes are compared exactly; an unknown code or a blank localized field falls
        // back to ResolvedName.
        if (lang == "ko" && !string.IsNullOrWhiteSpace(item.NameKr))
        {
            return item.NameKr.Trim();
        }

        if (lang == "cn" && !string.IsNullOrWhiteSpace(item.NameCn))
        {
            return item.NameCn.Trim();
        }

        return item.ResolvedName;
    }

    /// <summary>True when the keyword matches any of the item's language fields.</summary>
    public static bool Matches(MenuItem item, string keyword)
        => Contains(item.Name, keyword)
        || Contains(item.ItemName, keyword)
        || Contains(item.NameKr, keyword)
        || Contains(item.NameCn, keyword);

    /// <summary>
    /// Blank fields never match, and matching ignores case.
    /// </summary>
    private static bool Contains(string? value, string keyword)
        => !string.IsNullOrWhiteSpace(value)
        && value.Contains(keyword, StringComparison.OrdinalIgnoreCase);
}
