/*
 * Stores zone layouts and table zones as JSON lists in two files resolved by AppPaths, through one
 * shared generic reader and writer. A missing, unreadable or null file loads as an empty list, and
 * only failures are logged. Saves replace the whole file.
 */
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class LayoutStoreService
{
    public IReadOnlyList<ZoneLayout> LoadLayouts() => ReadList<ZoneLayout>("layout.json", "layout");

    public IReadOnlyList<TableZone> LoadZones() => ReadList<TableZone>("table-zones.json", "table-zones");

    public void SaveLayouts(IEnumerable<ZoneLayout> layouts) => WriteList("layout.json", layouts);

    public void SaveZones(IEnumerable<TableZone> zones) => WriteList("table-zones.json", zones);

    private static List<T> ReadList<T>(string fileName, string label)
    {
        var path = AppPaths.GetFile(fileName);
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            // A file holding JSON null yields an empty list, not null.
            return System.Text.Json.JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), JsonOptions.Default) ?? [];
        }
        catch (Exception ex)
        {
            AppLog.Warn($"{label} load failed: {ex.Message}");
            return [];
        }
    }

    private static void WriteList<T>(string fileName, IEnumerable<T> items)
    {
        // WriteAllText does not create folders, and write errors are not caught here.
        AppPaths.EnsureDirectory();
        var json = System.Text.Json.JsonSerializer.Serialize(items, JsonOptions.Default);
        File.WriteAllText(AppPaths.GetFile(fileName), json);
    }
}
