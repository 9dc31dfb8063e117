using PellaVex.ViewModels;

namespace PellaVex.Helpers;

/// <summary>
/// A set menu's selections as stored on the menu item: entries "name,count,itemId,changeable,group"
/// joined by ';', the form OrderComposerViewModel reads when the item is ordered.
/// </summary>
public static class SelectionFormat
{
    /// <summary>
    /// Missing or unparseable fields default as the composer reads them: count 0, item id 0,
    /// changeable 1 and no group.
    /// </summary>
    public static IEnumerable<SelectionEditRow> Parse(string? selections)
    {
        foreach (var part in (selections ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(',');
            var count = f.Length > 1 && int.TryParse(f[1], out var cnt) ? cnt : 0;
            var itemId = f.Length > 2 && int.TryParse(f[2], out var id) ? id : 0;
            var changeable = f.Length > 3 && int.TryParse(f[3], out var ch) ? ch : 1;
            var group = f.Length > 4 ? f[4] : "";
            yield return new SelectionEditRow(f[0], count, itemId, changeable, group);
        }
    }

    public static string Serialize(IEnumerable<SelectionEditRow> rows) =>
        string.Join(';', rows.Select(r => $"{r.Name.Trim()},{r.Count},{r.ItemId},{r.Changeable},{r.Group}"));

    /// <summary>Drops the spaces of a picked item's name before it becomes a selection name.</summary>
    public static string StripSpaces(string? name) =>
        string.Concat((name ?? "").Where(c => !char.IsWhiteSpace(c)));
}
