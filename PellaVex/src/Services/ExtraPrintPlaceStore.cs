/*
 * Keeps a per-menu "extra print place" (PlaceId2) in a JSON file keyed by the menu id as a string.
 * After a refresh, this restores the values on items that arrive without a PlaceId2.
 */
using System.IO;
using System.Text.Json;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>추가 출력처 N(<see cref="MenuItem.PlaceId2"/>)를 메뉴 id별로 보관하고, Rest 새로고침으로 덮어써진 값을 복원한다.</summary>
public static class ExtraPrintPlaceStore
{
    /// <summary>
    /// An item that already has a positive PlaceId2 keeps it, and its value is put into the loaded
    /// dictionary. An item with 0 or less takes the stored value if that value is positive. This
    /// method writes nothing to disk, but a value recorded earlier in the loop is still seen by a
    /// later item with the same ResolvedId.
    /// </summary>
    public static void Apply(IEnumerable<MenuItem> items)
    {
        Dictionary<string, int> store = Load();

        foreach (MenuItem item in items)
        {
            int menuId = item.ResolvedId;

            if (item.PlaceId2 > 0)
            {
                store[menuId.ToString()] = item.PlaceId2;
                continue;
            }

            if (store.TryGetValue(menuId.ToString(), out int extra) && extra > 0)
            {
                item.PlaceId2 = extra;
            }
        }
    }

    /// <summary>
    /// Reads the file, changes one entry and writes the whole dictionary back. A placeId2 of 0 or
    /// less removes the entry instead of storing it.
    /// </summary>
    public static void Set(int itemId, int placeId2)
    {
        var store = Load();

        if (placeId2 > 0)
        {
            store[itemId.ToString()] = placeId2;
        }
        else
        {
            store.Remove(itemId.ToString());
        }

        AppPaths.EnsureDirectory();
        string path = AppPaths.GetFile("extra-print-places.json");
        File.WriteAllText(path, JsonSerializer.Serialize(store));
    }

    /// <summary>
    /// A missing file or unreadable JSON both yield an empty dictionary, so callers never see an
    /// exception from here.
    /// </summary>
    private static Dictionary<string, int> Load()
    {
        string path = AppPaths.GetFile("extra-print-places.json");

        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path)) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
