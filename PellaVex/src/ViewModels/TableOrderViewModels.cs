/*
 * View models for a table floor screen and a table-picking dialog. TableFloorViewModel keeps its
 * own list of table records and rebuilds the nested Sections, Columns and flat Slots collections
 * from TableDataService.VisibleBands whenever the zone, layout mode, layouts or table data change.
 * After each rebuild it restores the selection by table id and raises the summary counts.
 * TableSlotViewModel turns one table record into display values in its constructor; only
 * selection, join colour and the time fields change afterwards. TablePickViewModel builds enabled
 * or locked tiles for a join or a move, and Confirm turns the checked tiles into table ids, or
 * returns null and sets Message.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>
/// Owns the table records for the floor and rebuilds every slot view model from them. Callers patch
/// data through ReplaceSource, ReplaceLayouts or ApplyOrderSnapshot rather than editing slots.
/// </summary>
public sealed class TableFloorViewModel : ViewModelBase
{
    public ObservableCollection<TableZone> Zones { get; } = [];
    public ObservableCollection<TableSlotViewModel> Slots { get; } = [];
    public ObservableCollection<FloorSectionViewModel> Sections { get; } = [];

    private readonly SystemOption _option;
    private readonly int _branchSn;
    /// <summary>
    /// ToList copies the incoming sequence into a list this class owns. ApplyOrderSnapshot later
    /// edits the records held here in place.
    /// </summary>
    private readonly List<PosTable> _sourceTables;
    private readonly List<ZoneLayout> _layouts;
    private int _layoutMode;
    private int _selectedZoneId;
    private TableSlotViewModel? _selectedTable;

    public TableFloorViewModel(TableFloorData data, SystemOption option, int branchSn)
    {
        _option = option;
        _branchSn = branchSn;
        _sourceTables = data.Tables.ToList();
        _layouts = data.Layouts.ToList();
        // Any value other than Custom is treated as Sequence, so the mode is only ever one of the
        // two.
        _layoutMode = option.LayoutMode == EnumLayout.Custom ? EnumLayout.Custom : EnumLayout.Sequence;
        UsedDebugFallback = data.UsedDebugFallback;
        foreach (var zone in data.Zones) Zones.Add(zone);
        // The zone bar is only used with more than one zone. With one zone or none, zone id 0 is
        // passed to VisibleBands.
        _selectedZoneId = Zones.Count > 1 ? Zones[0].Id : 0;
        RebuildSlots();
    }

    public bool UsedDebugFallback { get; }
    public bool ShowZoneBar => Zones.Count > 1;

    public int LayoutMode
    {
        get => _layoutMode;
        set
        {
            var mode = value == EnumLayout.Custom ? EnumLayout.Custom : EnumLayout.Sequence;
            // SetProperty returns false when the normalized mode is unchanged, so no notifications
            // are raised and no rebuild happens.
            if (!SetProperty(ref _layoutMode, mode)) return;
            RaisePropertyChanged(nameof(IsSequenceMode));
            RaisePropertyChanged(nameof(IsCustomMode));
            RaisePropertyChanged(nameof(ColumnCount));
            RaisePropertyChanged(nameof(LayoutModeLabel));
            RebuildSlots();
        }
    }

    public bool IsSequenceMode => LayoutMode == EnumLayout.Sequence;
    public bool IsCustomMode => LayoutMode == EnumLayout.Custom;
    /// <summary>
    /// Custom layouts use a 10-column grid and sequence layouts use 4. TablePickViewModel uses the
    /// same numbers.
    /// </summary>
    public int ColumnCount => IsCustomMode ? 10 : 4;
    public string LayoutModeLabel => IsCustomMode ? "Custom" : "Basic";

    public int SelectedZoneId
    {
        get => _selectedZoneId;
        set
        {
            if (!SetProperty(ref _selectedZoneId, value)) return;
            RebuildSlots();
        }
    }

    public TableSlotViewModel? SelectedTable
    {
        get => _selectedTable;
        private set
        {
            if (!SetProperty(ref _selectedTable, value)) return;
            RaisePropertyChanged(nameof(HasSelectedTable));
            RaisePropertyChanged(nameof(SelectedOrderId));
        }
    }

    /// <summary>
    /// Returns false both when nothing is selected and when the selected slot is an empty one.
    /// </summary>
    public bool HasSelectedTable => SelectedTable is { IsEmpty: false };
    public int SelectedOrderId => SelectedTable?.OrderId ?? 0;

    /// <summary>
    /// Both counts skip split rows (Split != 0) and blank entries (Id &lt;= 0). A table counts as
    /// occupied only when its status is Ordered or Cooked.
    /// </summary>
    public int OccupiedCount => _sourceTables.Count(t => t.Split == 0 && t.Id > 0 && t.Status is EnumTableStatus.Ordered or EnumTableStatus.Cooked);
    public int TableCount => _sourceTables.Count(t => t.Split == 0 && t.Id > 0);
    /// <summary>
    /// Adds every row that has an order, split rows included. Each amount goes through
    /// OrderCalc.GetRoundedDue before the sum, so rounding is done per table.
    /// </summary>
    public double UnpaidAmount => _sourceTables.Where(t => t.OrderId > 0).Sum(t => (double)OrderCalc.GetRoundedDue((decimal)t.AmountDue));
    public string UnpaidText => $"UNPAID ( RM {UnpaidAmount:0.00} )";

    public void SelectZone(int zoneId) => SelectedZoneId = zoneId;

    /// <summary>
    /// A non-positive id returns null and leaves the current selection as it is. Otherwise every
    /// slot whose id matches is marked, and SelectedTable becomes the first matching slot that is
    /// not empty, or null if there is none.
    /// </summary>
    public TableSlotViewModel? SelectTable(int tableId)
    {
        if (tableId <= 0) return null;
        foreach (var slot in Slots) slot.IsSelected = slot.TableId == tableId;
        SelectedTable = Slots.FirstOrDefault(s => s.TableId == tableId && !s.IsEmpty);
        return SelectedTable;
    }

    /// <summary>Selects the first real table.</summary>
    public TableSlotViewModel? SelectDefault()
    {
        // Takes the first slot with a positive id in Slots order, which follows the band and
        // column order of the last rebuild.
        var first = Slots.FirstOrDefault(s => s.TableId > 0);
        return first == null ? null : SelectTable(first.TableId);
    }

    public PosTable? GetSourceTable(int tableId) => _sourceTables.FirstOrDefault(t => t.Id == tableId);
    public IReadOnlyList<PosTable> GetAllTables() => _sourceTables;
    public IReadOnlyList<ZoneLayout> GetLayouts() => _layouts;

    /// <summary>
    /// Raised only by ReplaceSource and ApplyOrderSnapshot. Zone changes, mode changes and
    /// ReplaceLayouts do not raise it.
    /// </summary>
    public event EventHandler? OccupancyChanged;

    /// <summary>
    /// Tests for an order id rather than a status, so it can differ from OccupiedCount.
    /// </summary>
    public bool HasOccupiedTables => _sourceTables.Any(t => t.Id > 0 && t.OrderId > 0);

    private void NotifyOccupancy()
    {
        RaisePropertyChanged(nameof(HasOccupiedTables));
        OccupancyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stores a Clone() of each incoming table instead of the caller's instance. Passing null for
    /// zones or layouts keeps the current ones.
    /// </summary>
    public void ReplaceSource(IReadOnlyList<PosTable> tables, IReadOnlyList<TableZone>? zones = null,
        IReadOnlyList<ZoneLayout>? layouts = null)
    {
        _sourceTables.Clear();
        _sourceTables.AddRange(tables.Select(t => t.Clone()));
        if (zones != null)
        {
            Zones.Clear();
            foreach (var zone in zones) Zones.Add(zone);
            // Keeps the selected zone if it is still in the list, and otherwise falls back to the
            // first zone. With one zone or none it resets to 0. The field is written directly so
            // the setter does not rebuild, leaving the single rebuild to run after the layouts are
            // updated.
            var requested = 0;
            if (Zones.Count > 1)
                requested = Zones.Any(z => z.Id == _selectedZoneId) ? _selectedZoneId : Zones[0].Id;
            if (_selectedZoneId != requested)
            {
                _selectedZoneId = requested;
                RaisePropertyChanged(nameof(SelectedZoneId));
            }
            RaisePropertyChanged(nameof(ShowZoneBar));
        }
        if (layouts != null)
        {
            _layouts.Clear();
            _layouts.AddRange(layouts);
        }

        RebuildSlots();
        NotifyOccupancy();
    }

    /// <summary>
    /// Swaps only the layouts. Table data is untouched, so no occupancy notification is raised.
    /// </summary>
    public void ReplaceLayouts(IReadOnlyList<ZoneLayout> layouts)
    {
        _layouts.Clear();
        _layouts.AddRange(layouts);
        RebuildSlots();
    }

    /// <summary>Patch one table after an order event.</summary>
    public void ApplyOrderSnapshot(int tableId, decimal amountDue, bool hasItems, string created,
        int orderId = 0, int dailyId = 0)
    {
        var source = _sourceTables.FirstOrDefault(t => t.Id == tableId);
        if (source == null) return;
        if (hasItems)
        {
            source.Status = EnumTableStatus.Ordered;
            source.OrderId = orderId;
            source.DailyId = dailyId;
            source.AmountDue = (double)amountDue;
            // An existing creation time is kept, so the order's age keeps counting from the first
            // item rather than the latest change.
            if (string.IsNullOrWhiteSpace(source.Created)) source.Created = created;
        }
        else
        {
            source.Status = EnumTableStatus.None;
            source.OrderId = 0;
            source.DailyId = 0;
            source.AmountDue = 0;
            source.Created = "";
            source.GuestCount = 0;
            source.AdultCount = 0;
            source.ChildCount = 0;
            source.GroupId = 0;
            source.PartySize = 0;
        }

        RebuildSlots();
        NotifyOccupancy();
    }

    /// <summary>
    /// Updates only the time-based text and colours of the current slots, with no rebuild.
    /// </summary>
    public void RefreshTimes()
    {
        foreach (var slot in Slots) slot.RefreshTime();
    }

    public void RebuildSlots()
    {
        // Read before Slots is cleared, because the rebuild creates new slot objects and the
        // selection can only be restored by id.
        var selectedId = SelectedTable?.TableId ?? 0;
        var bands = TableDataService.VisibleBands(_sourceTables, _layouts, SelectedZoneId, IsCustomMode);
        // Sorted distinct group ids among the visible tables; each slot's index in this list picks
        // its join colour. For example, groups 7, 3 and 12 give [3, 7, 12], so group 12 gets index
        // 2. A seventh group wraps round to the first colour.
        var joinGroups = bands.SelectMany(b => b.Tables)
            .Where(t => t.GroupId > 0)
            .Select(t => t.GroupId)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        // Slots is the flat list of the same slot objects placed in the nested Sections, in the
        // same order.
        Slots.Clear();
        Sections.Clear();
        foreach (var band in bands)
        {
            var section = new FloorSectionViewModel
            {
                Title = band.Title,
                ShowTitle = band.ShowTitle
            };
            foreach (var col in band.Columns)
            {
                var column = new FloorColumnViewModel
                {
                    Title = col.Title,
                    ShowTitle = col.ShowTitle,
                    GridColumns = col.GridColumns > 0 ? col.GridColumns : 10
                };
                foreach (var source in col.Tables)
                {
                    var slot = new TableSlotViewModel(source, _option, _branchSn);
                    if (slot.GroupId > 0)
                    {
                        var joinIdx = joinGroups.IndexOf(slot.GroupId);
                        if (joinIdx >= 0) slot.JoinColor = TableSlotViewModel.ColorForGroupIndex(joinIdx);
                    }
                    column.Slots.Add(slot);
                    Slots.Add(slot);
                }
                section.Columns.Add(column);
            }
            Sections.Add(section);
        }

        // If the previously selected table is no longer visible, SelectTable sets SelectedTable to
        // null.
        if (selectedId > 0) SelectTable(selectedId);
        RaisePropertyChanged(nameof(OccupiedCount));
        RaisePropertyChanged(nameof(TableCount));
        RaisePropertyChanged(nameof(UnpaidAmount));
        RaisePropertyChanged(nameof(UnpaidText));
    }
}

/// <summary>
/// One band of the floor, holding columns that in turn hold slots. It is filled once per rebuild
/// and then replaced.
/// </summary>
public sealed class FloorSectionViewModel
{
    public bool ShowTitle { get; init; }
    public string Title { get; init; } = "";
    public ObservableCollection<FloorColumnViewModel> Columns { get; } = [];
}

public sealed class FloorColumnViewModel
{
    public bool ShowTitle { get; init; }
    public string Title { get; init; } = "";
    public int GridColumns { get; init; } = 10;
    public ObservableCollection<TableSlotViewModel> Slots { get; } = [];
}

/// <summary>
/// One tile in the picking dialog. Ids of 0 or less make a blank tile with no name that can never
/// be enabled. A locked tile starts checked and keeps that state.
/// </summary>
public sealed class TablePickTile : ViewModelBase
{
    private bool _checked;

    public TablePickTile(PosTable table, bool enabled, bool locked)
    {
        Id = table.Id;
        IsBlank = table.Id <= 0;
        Name = IsBlank
            ? ""
            : string.IsNullOrWhiteSpace(table.DisplayName)
                ? DisplayNameHelper.FromTableName(table.Name)
                : table.DisplayName;
        // A tile counts as occupied by status Ordered or Cooked, or by any order id. This matches
        // the test in TablePickViewModel.
        var occupied = !IsBlank && (table.Status is EnumTableStatus.Ordered or EnumTableStatus.Cooked || table.OrderId > 0);
        IsEnabled = enabled && !IsBlank;
        IsLocked = locked;
        _checked = locked;
        ShowAmount = occupied && table.AmountDue > 0;
        // An amount is shown only for an occupied table with a positive due, rounded the same way
        // as the floor's unpaid total.
        AmountText = ShowAmount ? Money.FormatRm(OrderCalc.GetRoundedDue((decimal)table.AmountDue)) : "";
    }

    public int Id { get; }
    public bool IsBlank { get; }
    public string Name { get; }
    public bool IsEnabled { get; }
    public bool IsLocked { get; }
    public bool ShowAmount { get; }
    public string AmountText { get; }

    public bool IsChecked
    {
        get => _checked;
        set
        {
            // Writes to a locked tile are ignored, so the join host cannot be unchecked.
            if (IsLocked) return;
            SetProperty(ref _checked, value);
        }
    }
}

public sealed class TablePickZone
{
    public string Name { get; init; } = "";
    public int Columns { get; init; } = 10;
    public ObservableCollection<TablePickTile> Tiles { get; } = [];
}

/// <summary>
/// Builds the tile grid for joining tables to a host table or moving the host's order to another
/// table. Purpose decides which tiles are enabled and how Toggle and Confirm behave.
/// </summary>
public sealed class TablePickViewModel : ViewModelBase
{
    private string _message = "";

    public ObservableCollection<TablePickZone> Zones { get; } = [];

    public TablePickViewModel(
        TablePickPurpose purpose,
        int hostId,
        IReadOnlyList<TableZone> zones,
        IReadOnlyList<PosTable> tables,
        IReadOnlyList<ZoneLayout> layouts,
        bool customLayout)
    {
        Purpose = purpose;
        HostId = hostId;
        Title = purpose == TablePickPurpose.Join ? "Join Tables" : "Move Table";
        ConfirmText = purpose == TablePickPurpose.Join ? "Join" : "Move";
        Columns = customLayout ? 10 : 4;
        // Zones with an id of 0 or less are dropped. If none remain, a single unnamed zone with id
        // 0 is used, and its tiles are not filtered by ZoneId.
        var pickZones = zones.Where(z => z.Id > 0).ToList();
        if (pickZones.Count == 0) pickZones.Add(new TableZone { Id = 0, Name = "" });
        foreach (var zone in pickZones)
        {
            var visible = TableDataService.VisibleTables(tables, layouts, zone.Id, customLayout);
            var pickZone = new TablePickZone { Name = zone.Name, Columns = Columns };
            foreach (var table in visible)
            {
                // Real tables from other zones are skipped. Blank entries (Id <= 0) are kept in
                // every zone.
                if (zone.Id > 0 && table.Id > 0 && table.ZoneId != zone.Id) continue;
                var occupied = table.Id > 0 && (table.Status is EnumTableStatus.Ordered or EnumTableStatus.Cooked || table.OrderId > 0);
                var isHost = purpose == TablePickPurpose.Join && table.Id == hostId;
                // For Join, only occupied tables are enabled, and the host is locked and so
                // checked. For Move, only free tables other than the host are enabled, and no tile
                // is locked.
                var enabled = purpose == TablePickPurpose.Join
                    ? occupied
                    : (!occupied && table.Id != hostId);
                pickZone.Tiles.Add(new TablePickTile(table, enabled, isHost));
            }

            // Zones left without tiles are not added.
            if (pickZone.Tiles.Count > 0) Zones.Add(pickZone);
        }
    }

    public TablePickPurpose Purpose { get; }
    public int HostId { get; }
    public string Title { get; }
    public string ConfirmText { get; }
    public int Columns { get; }
    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// Clicks on blank, disabled or locked tiles are ignored. In Move mode every unlocked tile, the
    /// clicked one included, is unchecked first, so a click always leaves exactly the clicked tile
    /// checked.
    /// </summary>
    public void Toggle(TablePickTile? tile)
    {
        if (tile == null || tile.IsBlank || !tile.IsEnabled || tile.IsLocked) return;
        if (Purpose == TablePickPurpose.Move)
        {
            foreach (var row in Zones.SelectMany(z => z.Tiles))
            {
                if (!row.IsLocked) row.IsChecked = false;
            }
        }
        tile.IsChecked = !tile.IsChecked;
        Message = "";
    }

    /// <summary>
    /// Checked positive ids with duplicates removed, in zone and tile order.
    /// </summary>
    public IReadOnlyList<int>? Confirm()
    {
        var tables = Zones.SelectMany(z => z.Tiles)
            .Where(t => t.IsChecked && t.Id > 0)
            .Select(t => t.Id)
            .Distinct()
            .ToList();
        if (Purpose == TablePickPurpose.Join)
        {
            // The locked host counts towards the two, so the host plus one other table is enough.
            if (tables.Count < 2)
            {
                Message = "Please Select Join Tables";
                return null;
            }
            return tables;
        }

        // Returns the first checked id that is not the host. FirstOrDefault gives 0 when there is
        // none, which triggers the message.
        var target = tables.FirstOrDefault(id => id != HostId);
        if (target <= 0)
        {
            Message = "Select an empty table";
            return null;
        }
        return [target];
    }
}

/// <summary>
/// Display snapshot of one table, built entirely in the constructor. IsSelected, JoinColor and the
/// time fields are the only values that change afterwards.
/// </summary>
public sealed class TableSlotViewModel : ViewModelBase
{
    /// <summary>
    /// Six-entry palette indexed through ColorForGroupIndex.
    /// </summary>
    private static readonly string[] JoinColors =
    [
        "#414DF0", "#F04193", "#41CDF0", "#F0A841", "#F04141", "#41F097"
    ];

    private readonly SystemOption _option;
    private readonly int _branchSn;
    public string ReservedTime { get; private set; } = "";
    public string ReservedPhone { get; private set; } = "";
    public string ReservedAdults { get; private set; } = "";
    public string ReservedChildren { get; private set; } = "";

    public TableSlotViewModel(PosTable table, SystemOption option, int branchSn)
    {
        Table = table;
        _option = option;
        _branchSn = branchSn;
        TableId = table.Id;
        Name = table.Name;
        DisplayName = string.IsNullOrWhiteSpace(table.DisplayName)
            ? DisplayNameHelper.FromTableName(table.Name)
            : table.DisplayName;
        TextColor = TableTextColors.Normalize(table.TextColor);
        NameBrush = TableTextColors.Brush(TextColor)!;
        HasTextColor = TableTextColors.HasColor(TextColor);
        Status = table.Status;
        GroupId = table.GroupId;
        ZoneId = table.ZoneId;
        GuestAdults = table.AdultCount;
        GuestChildren = table.ChildCount;
        AmountDue = table.AmountDue;
        OrderTime = table.Created;
        OrderId = table.OrderId;
        PartySize = table.PartySize;
        DailyId = table.DailyId;
        Reserved = table.Reserved;
        IsEmpty = table.Id == 0;
        IsSplit = table.Split != 0;
        // A table is the join host when its group id equals its own id. Every grouped table, the
        // host included, counts as a member.
        IsJoinHost = table.GroupId > 0 && table.GroupId == table.Id;
        IsJoinMember = table.GroupId > 0;
        // Pax appears only when the option is on and the table is Ordered or Cooked. The icon and
        // count also need a positive party size.
        ShowPax = option.UsePartySize && (table.Status == EnumTableStatus.Ordered || table.Status == EnumTableStatus.Cooked);
        PaxIcon = ShowPax && PartySize > 0 ? " \uE77B" : "";
        PaxText = ShowPax && PartySize > 0 ? PartySize.ToString() : "";
        ShowCooking = TableStatusLabels.IsCooking(table.Status);
        ShowReserved = TableStatusLabels.IsReserved(table.Status);
        // Cooking takes precedence over Reserved when both labels apply.
        StatusText = ShowCooking ? "Cooking" : ShowReserved ? "Reserved" : "";
        StatusBrush = ShowCooking ? "#F0A841" : ShowReserved ? "#16A34A" : "#94A3B8";
        OrderTimeText = TimeColorHelper.FormatClock(table.Created);
        // Setting TimeColor here also sets TimeStripBrush through its setter.
        RefreshTime();
        IsBranch113 = branchSn == 113;
        AmountText = table.AmountDue > 0 ? OrderCalc.GetRoundedDue((decimal)table.AmountDue).ToString("0.00") : "";
        ShowOrderInfo = table.Status is EnumTableStatus.Ordered or EnumTableStatus.Cooked;
        ParseReserved(table.Reserved);
        // Empty slots are transparent and Ordered tables get a tinted card. Every other status,
        // Cooked included, gets the plain card.
        CardBackground = IsEmpty ? Brushes.Transparent : table.Status == EnumTableStatus.Ordered ? ColorBrush("#E8F2FC") : ColorBrush("#FFFFFF");
    }

    public PosTable Table { get; }
    public int TableId { get; }
    public string Name { get; }
    public string DisplayName { get; }
    public string PaxIcon { get; }
    public string PaxText { get; }
    public string TextColor { get; }
    public Brush NameBrush { get; }
    public bool HasTextColor { get; }
    public int Status { get; }
    public int GroupId { get; }
    public int ZoneId { get; }
    public int GuestAdults { get; }
    public int GuestChildren { get; }
    public double AmountDue { get; }
    public string OrderTime { get; }
    public int OrderId { get; }
    public int PartySize { get; }
    public int DailyId { get; }
    public string Reserved { get; }
    public bool IsEmpty { get; }
    public bool IsSplit { get; }
    public bool IsJoinHost { get; }
    public bool IsJoinMember { get; }
    public bool ShowPax { get; }
    public bool ShowCooking { get; }
    public string StatusText { get; }
    public string StatusBrush { get; }
    /// <summary>
    /// Each new value also replaces TimeStripBrush through BrushForTime, so the strip always
    /// matches the class.
    /// </summary>
    public string TimeColor
    {
        get;
        private set
        {
            if (!SetProperty(ref field, value)) return;
            TimeStripBrush = BrushForTime(value);
        }
    } = "";
    public string OrderTimeText { get; }
    public string OrderAgoText { get => field; private set => SetProperty(ref field, value); } = "";
    public string CustomTimeText { get => field; private set => SetProperty(ref field, value); } = "";
    public bool IsBranch113 { get; }
    public string AmountText { get; }
    public bool ShowOrderInfo { get; }
    public bool ShowReserved { get; }
    public Brush TimeStripBrush { get => field; private set => SetProperty(ref field, value); } = Brushes.Transparent;
    public Brush CardBackground { get; }

    public bool IsSelected
    {
        get;
        set
        {
            if (!SetProperty(ref field, value)) return;
            RaisePropertyChanged(nameof(SelectionBrush));
        }
    }

    /// <summary>
    /// Recomputed whenever IsSelected changes, and always transparent for empty slots.
    /// </summary>
    public Brush SelectionBrush =>
        IsEmpty ? Brushes.Transparent
        : IsSelected ? ColorBrush("#2B6CB0")
        : ColorBrush("#D0D7DE");

    /// <summary>
    /// Set by TableFloorViewModel during a rebuild. An empty string means the table is not in a
    /// visible join group.
    /// </summary>
    public string JoinColor
    {
        get => field;
        set
        {
            if (!SetProperty(ref field, value)) return;
            RaisePropertyChanged(nameof(JoinBrush));
            RaisePropertyChanged(nameof(HasJoinColor));
        }
    } = "";

    public bool HasJoinColor => !string.IsNullOrWhiteSpace(JoinColor);

    public Brush JoinBrush =>
        string.IsNullOrWhiteSpace(JoinColor) ? Brushes.Transparent : ColorBrush(JoinColor);

    /// <summary>
    /// Recomputes the time class and texts from Table.Created on each call. OrderTimeText was set
    /// once in the constructor and does not change.
    /// </summary>
    public void RefreshTime()
    {
        var created = Table.Created;
        TimeColor = TimeColorHelper.GetClass(created, _branchSn, _option);
        OrderAgoText = TimeColorHelper.FormatTimeAgo(created);
        CustomTimeText = TimeColorHelper.FormatOrderTime(created, _branchSn, _option);
    }

    /// <summary>
    /// Math.Abs and the modulo keep any index inside the palette. For example, index 7 gives 7 % 6
    /// = 1, the second entry.
    /// </summary>
    public static string ColorForGroupIndex(int index) =>
        JoinColors[Math.Abs(index) % JoinColors.Length];

    /// <summary>
    /// Reads a comma-separated value as time, phone, adults and children. Missing parts become
    /// empty and any parts after the fourth are ignored. For example, "19:30,,2" gives time
    /// "19:30", an empty phone, adults "2" and empty children. Blank input leaves all four empty.
    /// </summary>
    private void ParseReserved(string? reserved)
    {
        if (string.IsNullOrWhiteSpace(reserved)) return;
        var parts = reserved.Split(',');
        ReservedTime = parts.Length > 0 ? parts[0] : "";
        ReservedPhone = parts.Length > 1 ? parts[1] : "";
        ReservedAdults = parts.Length > 2 ? parts[2] : "";
        ReservedChildren = parts.Length > 3 ? parts[3] : "";
    }

    /// <summary>
    /// Any class not listed, including an empty string, gets the fallback brush.
    /// </summary>
    private static Brush BrushForTime(string timeColor) =>
        timeColor switch
        {
            "t-green" => ColorBrush("#22C55E"),
            "t-yellow" => ColorBrush("#EAB308"),
            "t-orange" => ColorBrush("#F97316"),
            "t-red" => ColorBrush("#EF4444"),
            _ => ColorBrush("#CBD5E1")
        };

    /// <summary>
    /// Parses the hex string with BrushConverter, creating a new brush on every call.
    /// </summary>
    private static SolidColorBrush ColorBrush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
