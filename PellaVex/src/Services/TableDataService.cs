/*
 * Builds the floor-plan data for tables. Load reads tables.json and hands the list to Compose,
 * which clones the tables, fills blank display names and adds zones and layouts from the layout
 * store. The static methods then shape one zone's view. VisibleTables gives a flat list.
 * VisibleBands cuts the zone's saved slots at horizontal dividers into bands (MakeBand), and at
 * vertical dividers into columns (MakeColumn). In both, split tables that carry an order are
 * appended after the tables placed by the layout.
 */
using System.IO;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class TableDataService
{
    private readonly LayoutStoreService _layoutStore;

    public TableDataService(LayoutStoreService layoutStore)
    {
        _layoutStore = layoutStore;
    }

    public TableFloorData Load()
    {
        return Compose(TryLoadTablesFile());
    }

    public IReadOnlyList<PosTable> TryLoadTablesFile()
    {
        return LoadTablesFile();
    }

    public TableFloorData Compose(IReadOnlyList<PosTable> sqliteTables)
    {
        var zones = _layoutStore.LoadZones().ToList();
        var layouts = _layoutStore.LoadLayouts().ToList();
        var tables = sqliteTables.Select(t => t.Clone()).ToList();
        foreach (var table in tables)
        {
            if (string.IsNullOrWhiteSpace(table.DisplayName))
            {
                table.DisplayName = DisplayNameHelper.FromTableName(table.Name);
            }
        }

        AppLog.Info($"Tables loaded from SQLite count={tables.Count}");
        // The debug-fallback flag is always false on this path.
        return new TableFloorData(tables, zones, layouts, false);
    }

    public static List<PosTable> VisibleTables(
        IReadOnlyList<PosTable> source,
        IReadOnlyList<ZoneLayout> layouts,
        int selectedZoneId,
        bool customMode)
    {
        // Only unsplit tables go through the layout. The filter then drops Id-0 entries unless
        // customMode is on. When a zone is selected, it also drops real tables from other zones.
        // With zone 0 every zone's tables are shown.
        var visible = ApplyLayout(source.Where(t => t.Split == 0).ToList(), layouts, selectedZoneId)
            .Where(t => (customMode || t.Id > 0) && (t.Id == 0 || selectedZoneId == 0 || t.ZoneId == selectedZoneId))
            .ToList();
        // Split tables appear only while they hold an order (OrderId > 0). With a zone selected, a
        // split is kept only if its unsplit parent, found through SplitFromTable, is in that zone.
        foreach (var split in source.Where(t => t.Split != 0 && t.OrderId > 0))
        {
            if (selectedZoneId != 0)
            {
                var parent = source.FirstOrDefault(t => t.Split == 0 && t.Id == split.SplitFromTable);
                if (parent == null || parent.ZoneId != selectedZoneId)
                {
                    continue;
                }
            }

            visible.Add(split.Clone());
        }
        return visible;
    }

    public static List<PosTable> ApplyLayout(IReadOnlyList<PosTable> source, IReadOnlyList<ZoneLayout> layouts, int selectedZoneId)
    {
        // Without a saved layout for this zone, or with an empty one, the tables come back cloned
        // in source order.
        var layout = layouts.FirstOrDefault(x => x.ZoneId == selectedZoneId);
        if (layout == null || layout.Zones.Count == 0)
        {
            return source.Select(t => t.Clone()).ToList();
        }

        var list = new List<PosTable>();
        foreach (var table in source)
        {
            // Real tables outside the selected zone are added first, once per Id. The slot loop
            // below then appends tables in slot order.
            if (table.Id > 0 && table.ZoneId != selectedZoneId && list.All(x => x.Id != table.Id))
            {
                list.Add(table.Clone());
            }
        }

        foreach (var slot in layout.Zones)
        {
            if (slot.IsDivider)
            {
                continue;
            }

            // A slot with a table Id adds that table if it exists, whatever its zone. A slot
            // without one adds a placeholder from DebugDummyTables.
            if (slot.TableId > 0)
            {
                var table = source.FirstOrDefault(t => t.Id == slot.TableId);
                if (table != null)
                {
                    list.Add(table.Clone());
                }
            }
            else
            {
                list.Add(DebugDummyTables.CreateEmptyTable());
            }
        }

        // Trailing Id-0 entries are cut by RemoveEmptyRow.
        return RemoveEmptyRow(list);
    }

    /// <summary>
    /// One band with one untitled column holding the VisibleTables list, unless the zone's layout
    /// has dividers: then each horizontal divider starts a band and each vertical one a column, as
    /// the relayout editor saved them. Split tables go at the end either way.
    /// </summary>
    public static List<FloorBand> VisibleBands(
        IReadOnlyList<PosTable> source,
        IReadOnlyList<ZoneLayout> layouts,
        int selectedZoneId,
        bool customMode)
    {
        // The flat list is used whole only when the layout has no dividers. Otherwise bands are
        // rebuilt from the slots and source, and only the list's split tables are reused.
        var tables = VisibleTables(source, layouts, selectedZoneId, customMode);
        var slots = layouts.FirstOrDefault(x => x.ZoneId == selectedZoneId)?.Zones ?? [];
        if (!slots.Any(slot => slot.IsDivider))
        {
            return [new FloorBand { Columns = [new FloorColumn { Tables = tables }] }];
        }

        var bands = new List<FloorBand>();
        var title = "";
        var width = 0;
        var current = new List<ZoneSlot>();
        // Example: slots [T1, horizontal "Bar" (Columns 4), T2, vertical "Window", T3] give an
        // untitled band with [T1]. They then give band "Bar", with an untitled column [T2] of
        // width 4 and a column "Window" [T3] sized by that vertical divider's Columns.
        foreach (var slot in slots)
        {
            if (slot.IsDivider && !slot.Vertical)
            {
                // An untitled width marker at the very start opens no empty band of its own.
                if (current.Count > 0 || title.Length > 0)
                {
                    bands.Add(MakeBand(source, selectedZoneId, customMode, title, current, width));
                }
                title = slot.Name?.Trim() ?? "";
                // A horizontal divider's Columns sets the grid width of the first column in the
                // band it opens.
                width = slot.Columns;
                current = [];
            }
            else
            {
                current.Add(slot);
            }
        }

        // The last band is always added, even with no slots after the final divider. MakeBand
        // always returns at least one column, so the indexing below has a target.
        bands.Add(MakeBand(source, selectedZoneId, customMode, title, current, width));
        bands[^1].Columns[^1].Tables.AddRange(tables.Where(t => t.Split != 0));
        return bands;
    }

    private static FloorBand MakeBand(IReadOnlyList<PosTable> source, int selectedZoneId, bool customMode, string title,
        List<ZoneSlot> slots, int firstColumnWidth)
    {
        var columns = new List<FloorColumn>();
        var columnTitle = "";
        var gridColumns = firstColumnWidth;
        var current = new List<ZoneSlot>();
        foreach (var slot in slots)
        {
            if (slot.IsDivider && slot.Vertical)
            {
                columns.Add(MakeColumn(source, selectedZoneId, customMode, columnTitle, current, gridColumns));
                columnTitle = slot.Name?.Trim() ?? "";
                gridColumns = slot.Columns;
                current = [];
            }
            else
            {
                current.Add(slot);
            }
        }

        columns.Add(MakeColumn(source, selectedZoneId, customMode, columnTitle, current, gridColumns));
        // Columns with neither a visible title nor tables are dropped, such as the empty untitled
        // column left when a vertical divider comes first. If every column is dropped, one empty
        // column takes their place.
        columns = columns.Where(column => column.ShowTitle || column.Tables.Count > 0).ToList();
        if (columns.Count == 0)
        {
            columns.Add(new FloorColumn());
        }
        return new FloorBand { Title = title, Columns = columns };
    }

    private static FloorColumn MakeColumn(IReadOnlyList<PosTable> source, int selectedZoneId, bool customMode,
        string title, List<ZoneSlot> slots, int gridColumns)
    {
        var tables = new List<PosTable>();
        foreach (var slot in slots)
        {
            // A table slot is kept only if the table exists and is in the selected zone, or no
            // zone is selected. Empty slots become placeholders only in custom mode.
            if (slot.TableId > 0)
            {
                var table = source.FirstOrDefault(t => t.Id == slot.TableId);
                if (table != null && (selectedZoneId == 0 || table.ZoneId == selectedZoneId))
                {
                    tables.Add(table.Clone());
                }
            }
            else if (customMode)
            {
                tables.Add(DebugDummyTables.CreateEmptyTable());
            }
        }

        if (customMode)
        {
            tables = RemoveEmptyRow(tables);
            // Custom mode crops the column to the rightmost grid column holding a real table.
            // Example with width 10: real tables at indexes 0–2 and 10–11 give used = 3. Indexes
            // with index % 10 < 3 are kept, and GridColumns becomes 3. A width of 0 or less counts
            // as 10. With no real table, GridColumns stays as passed.
            var width = gridColumns > 0 ? gridColumns : 10;
            var used = 0;
            for (int i = 0; i < tables.Count; i++)
            {
                if (tables[i].Id > 0)
                {
                    used = Math.Max(used, (i % width) + 1);
                }
            }
            if (used > 0 && used < width)
            {
                tables = tables.Where((_, index) => index % width < used).ToList();
                tables = RemoveEmptyRow(tables);
                gridColumns = used;
            }
            else if (used > 0)
            {
                gridColumns = width;
            }
        }
        return new FloorColumn
        {
            Title = title,
            Tables = tables,
            GridColumns = gridColumns
        };
    }

    public static List<PosTable> RemoveEmptyRow(List<PosTable> tables)
    {
        // Steps back past every trailing Id-0 entry, so Ids [5, 0, 7, 0, 0] become [5, 0, 7]. When
        // nothing is cut, including for an empty list, the same list instance is returned.
        int last = tables.Count - 1;
        while (last >= 0 && tables[last].Id == 0)
        {
            last--;
        }
        return last < tables.Count - 1 ? tables.Take(last + 1).ToList() : tables;
    }

    private static List<PosTable> LoadTablesFile()
    {
        // A missing file, a read or parse failure, or JSON null all yield an empty list. Only read
        // and parse failures are logged.
        string file = AppPaths.GetFile("tables.json");
        if (!File.Exists(file))
        {
            return [];
        }

        try
        {
            var json = File.ReadAllText(file);
            return JsonSerializer.Deserialize<List<PosTable>>(json, JsonOptions.Default) ?? [];
        }
        catch (Exception ex)
        {
            AppLog.Warn($"tables.json load failed: {ex.Message}");
            return [];
        }
    }
}

public sealed class FloorBand
{
    public string Title { get; init; } = "";

    public bool ShowTitle => !string.IsNullOrWhiteSpace(Title);

    public List<FloorColumn> Columns { get; init; } = [];

    /// <summary>
    /// Builds a new flattened list of all columns' tables, in order, on each access.
    /// </summary>
    public List<PosTable> Tables => Columns.SelectMany(column => column.Tables).ToList();
}

public sealed class FloorColumn
{
    public string Title { get; init; } = "";

    public bool ShowTitle => !string.IsNullOrWhiteSpace(Title);

    public int GridColumns { get; init; }

    public List<PosTable> Tables { get; init; } = [];
}

public sealed class TableFloorData
{
    public TableFloorData(
        IReadOnlyList<PosTable> tables,
        IReadOnlyList<TableZone> zones,
        IReadOnlyList<ZoneLayout> layouts,
        bool usedDebugFallback)
    {
        Tables = tables;
        Zones = zones;
        Layouts = layouts;
        UsedDebugFallback = usedDebugFallback;
    }

    public IReadOnlyList<PosTable> Tables { get; }
    public IReadOnlyList<TableZone> Zones { get; }
    public IReadOnlyList<ZoneLayout> Layouts { get; }
    public bool UsedDebugFallback { get; }
}
