/*
 * Edits how one zone's tables sit on a floor grid and keeps unsaved edits for several zones until
 * they are applied. The floor is a list of bands, shown as horizontal sections with an optional
 * title. Each band holds columns: sub-grids with their own GridColumns width whose slots fill row
 * by row. Every structural edit must end with SyncSlots, because Slots is the flat list the view
 * binds to and the one Reset and RefreshUnplaced read. Leaving a zone or applying flattens the
 * bands into a ZoneSlot list with divider markers (StoreDraft); LoadZone parses that list back.
 * Apply checks each drafted zone, merges the drafts into copies of the layouts, and raises
 * RequestClose(true).
 */
using System.Collections.ObjectModel;
using PellaVex.Models;
using PellaVex.Helpers;
using PellaVex.Views;
using System.Windows;

namespace PellaVex.ViewModels;

public sealed class RelayoutViewModel : ViewModelBase
{
    /// <summary>
    /// Tables that can be placed, already filtered by the constructor; RefreshUnplaced and
    /// ApplyTextColors both read from this list.
    /// </summary>
    private readonly List<PosTable> _tables;
    private readonly List<TableZone> _zones;
    /// <summary>
    /// Deep copies of the caller's layouts, so editing and drafting never change the ZoneSlot
    /// objects the caller passed in.
    /// </summary>
    private readonly List<ZoneLayout> _layouts;
    /// <summary>
    /// Flattened slot lists keyed by zone id, written by StoreDraft when a zone is left or Apply
    /// runs. Only zones that were shown get an entry, and Apply checks only those.
    /// </summary>
    private readonly Dictionary<int, List<ZoneSlot>> _drafts = new();
    private readonly int _addCount, _minSlots;
    private int _zoneId;
    private int _selectedZoneId;
    /// <summary>
    /// Last grid size FitToViewport reflowed to, so repeated calls at the same size do nothing.
    /// </summary>
    private int _fitColumns;
    private int _fitRows;
    /// <summary>
    /// Largest row count PadToScreenRows has padded to; it only grows, so a smaller request is
    /// ignored.
    /// </summary>
    private int _screenRows;
    public ObservableCollection<RelayoutBandViewModel> Bands { get; } = new();
    public ObservableCollection<RelayoutSlotViewModel> Slots { get; } = new();
    public ObservableCollection<PosTable> Unplaced { get; } = new();
    public RelayoutViewModel(int zoneId, IReadOnlyList<PosTable> tables, ZoneLayout? layout, int layoutMode, IReadOnlyList<TableZone>? zones = null, IReadOnlyList<ZoneLayout>? layouts = null)
    {
        // Ids of 0 or less are left out, since slot TableId 0 means empty; split tables are never
        // laid out on the floor.
        _tables = tables.Where(t => t.Id > 0 && t.Split == 0).ToList(); _zones = zones?.Where(z => z.Id > 0).ToList() ?? new(); _layouts = layouts?.Select(CloneLayout).ToList() ?? new();
        // The layout passed in wins over any entry for the same zone in layouts: it replaces that
        // entry, or is added when there is none.
        if (layout is not null) { int index = _layouts.FindIndex(x => x.ZoneId == layout.ZoneId); if (index >= 0) _layouts[index] = CloneLayout(layout); else _layouts.Add(CloneLayout(layout)); }
        ColumnCount = PosLayout.RelayoutColumns(layoutMode); _addCount = ColumnCount;
        _minSlots = layoutMode == EnumLayout.Sequence ? 24 : 48;
        // When a zone list is given and none of its zones has the requested id, the editor opens
        // on the first zone instead.
        _zoneId = _zones.Count > 0 && _zones.All(z => z.Id != zoneId) ? _zones[0].Id : zoneId;
        _selectedZoneId = _zoneId;
        LoadZone(_zoneId);
        PlaceCommand = new RelayCommand<RelayoutSlotViewModel>(Place); AddLineCommand = new RelayCommand(AddLine);
        AddDividerCommand = new RelayCommand(() => AddDivider(false));
        AddVerticalDividerCommand = new RelayCommand(() => AddDivider(true));
        RenameDividerCommand = new RelayCommand<RelayoutBandViewModel>(RenameDivider); RemoveDividerCommand = new RelayCommand<RelayoutBandViewModel>(RemoveDivider);
        RenameColumnCommand = new RelayCommand<RelayoutColumnViewModel>(RenameColumn); RemoveColumnCommand = new RelayCommand<RelayoutColumnViewModel>(RemoveColumn);
        MoveDividerUpCommand = new RelayCommand<RelayoutBandViewModel>(MoveDividerUp);
        MoveDividerDownCommand = new RelayCommand<RelayoutBandViewModel>(MoveDividerDown);
        MoveColumnLeftCommand = new RelayCommand<RelayoutColumnViewModel>(MoveColumnLeft);
        MoveColumnRightCommand = new RelayCommand<RelayoutColumnViewModel>(MoveColumnRight);
        ResetCommand = new RelayCommand(Reset); ApplyCommand = new RelayCommand(Apply); CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }
    public int ColumnCount { get; }
    public int VisibleColumns { get; private set; }
    public bool IsCustomLayout => ColumnCount == 10;
    public bool ShowZones => _zones.Count > 0;
    public IReadOnlyList<TableZone> Zones => _zones;
    /// <summary>
    /// Zone being edited. Setting it saves the outgoing zone's bands as a draft before LoadZone
    /// runs, so edits survive switching between zones.
    /// </summary>
    public int SelectedZoneId
    {
        get => _selectedZoneId;
        set
        {
            if (value == _selectedZoneId) return;
            StoreDraft(_selectedZoneId);
            _selectedZoneId = value;
            _zoneId = value;
            RaisePropertyChanged(nameof(SelectedZoneId));
            LoadZone(value);
        }
    }
    public RelayCommand<RelayoutSlotViewModel> PlaceCommand { get; }
    public RelayCommand AddLineCommand { get; }
    public RelayCommand AddDividerCommand { get; }
    public RelayCommand AddVerticalDividerCommand { get; }
    public RelayCommand<RelayoutBandViewModel> RenameDividerCommand { get; }
    public RelayCommand<RelayoutBandViewModel> RemoveDividerCommand { get; }
    public RelayCommand<RelayoutColumnViewModel> RenameColumnCommand { get; }
    public RelayCommand<RelayoutColumnViewModel> RemoveColumnCommand { get; }
    public RelayCommand<RelayoutBandViewModel> MoveDividerUpCommand { get; }
    public RelayCommand<RelayoutBandViewModel> MoveDividerDownCommand { get; }
    public RelayCommand<RelayoutColumnViewModel> MoveColumnLeftCommand { get; }
    public RelayCommand<RelayoutColumnViewModel> MoveColumnRightCommand { get; }
    public RelayCommand ResetCommand { get; }
    public RelayCommand ApplyCommand { get; }
    public RelayCommand CloseCommand { get; }
    public event Action<bool>? RequestClose;
    public ZoneLayout? Result { get; private set; }
    public IReadOnlyList<ZoneLayout>? SavedLayouts { get; private set; }
    /// <summary>
    /// Reflows a plain floor to fit the viewport. It acts only in the custom layout, only when both
    /// sides are at least 40, and only when HasDivider is false, which leaves a single untitled
    /// band with one column.
    /// </summary>
    public void FitToViewport(double width, double height)
    {
        if (!IsCustomLayout || width < 40 || height < 40)
            return;
        if (HasDivider())
            return;
        int columns = PosLayout.RelayoutFitColumns(width);
        int rows = PosLayout.RelayoutFitRows(height, width);
        if (columns == _fitColumns && rows == _fitRows)
            return;
        _fitColumns = columns;
        _fitRows = rows;
        foreach (RelayoutBandViewModel band in Bands)
        {
            if (band.Columns.Count != 1)
                continue;
            ReflowTo(band.Columns[0], columns, rows);
        }
        // Widest band wins: the sum of its columns' GridColumns, never less than 1. With no bands
        // the fitted column count is used.
        VisibleColumns = Bands.Count == 0 ? columns : Bands.Max(band => Math.Max(1, band.Columns.Sum(column => column.GridColumns)));
        RaisePropertyChanged(nameof(VisibleColumns));
        SyncSlots();
        RefreshUnplaced();
    }
    /// <summary>
    /// Grows every column to at least ColumnCount wide and at least the given number of rows,
    /// adding empty slots only. Example: width 10 with 23 slots gives 3 used rows; a request for 5
    /// rows pads the column to 50 slots.
    /// </summary>
    public void PadToScreenRows(int rows)
    {
        if (!IsCustomLayout || rows < 1 || rows <= _screenRows)
            return;
        _screenRows = rows;
        foreach (RelayoutColumnViewModel column in Bands.SelectMany(band => band.Columns))
        {
            int width = Math.Max(ColumnCount, column.GridColumns);
            // Widening keeps each table in its row and column.
            if (column.GridColumns < width)
                RestoreFullWidth(column);
            // Rows rounded up, so a partial last row counts. A column that already has more rows
            // than requested keeps them all.
            int used = column.Slots.Count == 0 ? 0 : (column.Slots.Count + width - 1) / width;
            int target = Math.Max(rows, used);
            if (column.GridColumns != width)
                column.GridColumns = width;
            while (column.Slots.Count < target * width)
                column.Slots.Add(new RelayoutSlotViewModel(new ZoneSlot()));
        }
        SyncSlots();
        RefreshUnplaced();
    }
    /// <summary>
    /// True when the floor has more than one band, a titled band, a band with several columns, or
    /// any titled column.
    /// </summary>
    private bool HasDivider()
    {
        if (Bands.Count > 1)
            return true;
        return Bands.Any(band =>
            band.ShowTitle
            || band.Columns.Count > 1
            || band.Columns.Any(column => column.ShowTitle));
    }
    /// <summary>
    /// Rebuilds a column as a columns × rows grid. Occupied slots keep their x and y when those
    /// still fit. Slots that do not fit go, in their old order, into extra rows after the grid.
    /// Empty slots are dropped and replaced with new empty ones.
    /// </summary>
    private static void ReflowTo(RelayoutColumnViewModel column, int columns, int rows)
    {
        int oldColumns = Math.Max(1, column.GridColumns);
        List<RelayoutSlotViewModel> old = column.Slots.ToList();
        int capacity = Math.Max(1, rows);
        List<RelayoutSlotViewModel> next = new(columns * capacity);
        for (int i = 0; i < columns * capacity; i++)
            next.Add(null!);
        List<RelayoutSlotViewModel> overflow = new();
        // Example: old width 10, new width 6, 4 rows. A table at index 13 (x 3, y 1) lands at 1 ×
        // 6 + 3 = 9. A table at index 8 has x 8 ≥ 6, so it goes to overflow.
        for (int i = 0; i < old.Count; i++)
        {
            if (old[i].TableId <= 0)
                continue;
            int xPos = i % oldColumns;
            int yPos = i / oldColumns;
            if (xPos < columns && yPos < capacity)
                next[(yPos * columns) + xPos] = old[i];
            else
                overflow.Add(old[i]);
        }
        // The cursor starts past the grid, so the first overflow slot adds a new row of width
        // columns, and each full row adds another.
        int cursor = next.Count;
        foreach (RelayoutSlotViewModel slot in overflow)
        {
            if (cursor >= next.Count)
                for (int i = 0; i < columns; i++)
                    next.Add(null!);
            next[cursor] = slot;
            cursor++;
        }
        column.GridColumns = columns;
        column.Slots.Clear();
        foreach (RelayoutSlotViewModel slot in next)
            column.Slots.Add(slot ?? new RelayoutSlotViewModel(new ZoneSlot()));
    }
    /// <summary>
    /// Toggles a slot. An occupied slot is cleared and its table goes back to Unplaced. An empty
    /// slot takes the first table in Unplaced, named by DisplayName unless that is blank.
    /// </summary>
    private void Place(RelayoutSlotViewModel? slot)
    {
        if (slot == null) return;
        if (slot.TableId > 0)
        {
            slot.TableId = 0; slot.Name = ""; slot.TextColor = ""; slot.Dropped = false; RefreshUnplaced(); return;
        }
        var table = Unplaced.FirstOrDefault();
        if (table == null) return;
        slot.TableId = table.Id; slot.Name = string.IsNullOrWhiteSpace(table.DisplayName) ? table.Name : table.DisplayName; slot.TextColor = table.TextColor; slot.Dropped = true; RefreshUnplaced();
    }
    /// <summary>
    /// Adds one empty row to every column of the last band. LoadZone always leaves at least one
    /// band, so Bands[^1] exists.
    /// </summary>
    private void AddLine()
    {
        RelayoutBandViewModel target = Bands[^1];
        foreach (RelayoutColumnViewModel column in target.Columns)
            AddEmptyRow(column);
        SyncSlots();
    }
    /// <summary>
    /// Asks for a name first; a cancelled prompt or a blank name adds nothing.
    /// </summary>
    private void AddDivider(bool vertical)
    {
        string? name = AskDividerName("");
        if (name is null)
            return;
        if (vertical)
            AddVerticalDivider(name);
        else
            AddHorizontalDivider(name);
    }
    /// <summary>
    /// Appends a titled band with one empty column. Its width copies the first column of the last
    /// band, or ColumnCount when that width is 0.
    /// </summary>
    private void AddHorizontalDivider(string name)
    {
        RelayoutColumnViewModel? lastColumn = Bands[^1].Columns.FirstOrDefault();
        int width = lastColumn is not null && lastColumn.GridColumns > 0 ? lastColumn.GridColumns : ColumnCount;
        RelayoutBandViewModel band = new()
        {
            ShowTitle = true,
            Title = name,
        };
        band.Columns.Add(NewColumn("", false, width));
        Bands.Add(band);
        SyncSlots();
    }
    /// <summary>
    /// Splits the last column of the last band just right of its rightmost occupied grid column,
    /// and the right part becomes a titled column. Example: width 10 with the last table in column
    /// 3 gives oldStart 4, so 4 columns stay and 6 move. With no tables, one column stays.
    /// </summary>
    private void AddVerticalDivider(string name)
    {
        RelayoutBandViewModel target = Bands[^1];
        RelayoutColumnViewModel oldColumn = target.Columns[^1];
        int oldWidth = Math.Max(1, oldColumn.GridColumns);
        int lastUsed = LastUsedColumn(oldColumn, oldWidth);
        int oldStart = lastUsed < 0 ? 1 : lastUsed + 1;
        // When the rightmost table sits in the last grid column there is nothing to split off. An
        // empty titled column is added instead; its width is 0, so SourceWidth falls back to its
        // slot count.
        if (oldStart >= oldWidth)
        {
            target.Columns.Add(NewColumn(name, true, 0));
            SyncSlots();
            return;
        }
        int rows = Math.Max(1, (oldColumn.Slots.Count + oldWidth - 1) / oldWidth);
        List<RelayoutSlotViewModel> left = new();
        List<RelayoutSlotViewModel> moved = new();
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < oldWidth; column++)
            {
                int index = (row * oldWidth) + column;
                // A short last row is filled with new empty slots, so both halves stay
                // rectangular.
                RelayoutSlotViewModel slot = index < oldColumn.Slots.Count ? oldColumn.Slots[index] : new RelayoutSlotViewModel(new ZoneSlot());
                if (column < oldStart)
                    left.Add(slot);
                else
                    moved.Add(slot);
            }
        }
        oldColumn.Slots.Clear();
        oldColumn.GridColumns = oldStart;
        foreach (RelayoutSlotViewModel slot in left)
            oldColumn.Slots.Add(slot);
        RelayoutColumnViewModel divider = NewColumn(name, true, oldWidth - oldStart);
        foreach (RelayoutSlotViewModel slot in moved)
            divider.Slots.Add(slot);
        target.Columns.Add(divider);
        SyncSlots();
    }
    /// <summary>
    /// Highest x position of any occupied slot at the given width, or -1 when the column holds no
    /// table.
    /// </summary>
    private static int LastUsedColumn(RelayoutColumnViewModel column, int width)
    {
        int last = -1;
        for (int i = 0; i < column.Slots.Count; i++)
        {
            if (column.Slots[i].TableId <= 0)
                continue;
            last = Math.Max(last, i % width);
        }
        return last;
    }
    private void RenameDivider(RelayoutBandViewModel? band)
    {
        if (band is null || !band.ShowTitle)
            return;
        string? name = AskDividerName(band.Title);
        if (name is null)
            return;
        band.Title = name;
    }
    /// <summary>
    /// Only titled bands can be removed. The first band keeps its slots and loses its title. Any
    /// later band merges into the band before it.
    /// </summary>
    private void RemoveDivider(RelayoutBandViewModel? band)
    {
        if (band is null || !band.ShowTitle)
            return;
        int index = Bands.IndexOf(band);
        if (index < 0)
            return;
        if (index == 0)
        {
            band.Title = "";
            band.ShowTitle = false;
            return;
        }
        RelayoutBandViewModel target = Bands[index - 1];
        foreach (RelayoutColumnViewModel column in band.Columns)
        {
            // Titled columns, or any column when the band before has none, move across whole.
            // Slots of an untitled column are appended to the last column of the band before.
            if (column.ShowTitle || target.Columns.Count == 0)
                target.Columns.Add(column);
            else
                foreach (RelayoutSlotViewModel slot in column.Slots)
                    target.Columns[^1].Slots.Add(slot);
        }
        Bands.RemoveAt(index);
        SyncSlots();
    }
    private void RenameColumn(RelayoutColumnViewModel? column)
    {
        if (column is null || !column.ShowTitle)
            return;
        string? name = AskDividerName(column.Title);
        if (name is null)
            return;
        column.Title = name;
    }
    /// <summary>
    /// Only titled columns can be removed. The first column of a band is kept and loses its title;
    /// any other column appends its slots to its left neighbour and is removed.
    /// </summary>
    private void RemoveColumn(RelayoutColumnViewModel? column)
    {
        if (column is null || !column.ShowTitle)
            return;
        RelayoutBandViewModel? owner = null;
        foreach (RelayoutBandViewModel band in Bands)
        {
            if (band.Columns.Contains(column))
            {
                owner = band;
                break;
            }
        }
        if (owner is null)
            return;
        int index = owner.Columns.IndexOf(column);
        if (index <= 0)
        {
            // First column is the default one; don't delete it, just lose the name.
            column.Title = "";
            column.ShowTitle = false;
            return;
        }
        RelayoutColumnViewModel left = owner.Columns[index - 1];
        foreach (RelayoutSlotViewModel slot in column.Slots)
            left.Slots.Add(slot);
        owner.Columns.RemoveAt(index);
        SyncSlots();
    }
    /// <summary>
    /// Shows a modal name prompt owned by the active window, or the main window when none is
    /// active. Returns the trimmed name, or null when the prompt does not return true or the name
    /// is blank.
    /// </summary>
    private static string? AskDividerName(string current)
    {
        TextPromptWindow prompt = new("Divider", "Name", current)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow,
        };
        if (DialogChrome.Show(prompt) != true)
            return null;
        string name = prompt.Result?.Trim() ?? "";
        return name.Length == 0 ? null : name;
    }
    /// <summary>
    /// Adds GridColumns empty slots, so a column of width 0 gets nothing.
    /// </summary>
    private void AddEmptyRow(RelayoutColumnViewModel column)
    {
        int width = column.GridColumns;
        for (int i = 0; i < width; i++)
            column.Slots.Add(new RelayoutSlotViewModel(new ZoneSlot()));
    }
    /// <summary>
    /// A null width means ColumnCount. An explicit 0 is kept and means the width follows the slot
    /// count (see SourceWidth).
    /// </summary>
    private RelayoutColumnViewModel NewColumn(string title = "", bool showTitle = false, int? gridColumns = null) => new()
    {
        Title = title,
        ShowTitle = showTitle,
        GridColumns = gridColumns ?? ColumnCount,
    };
    /// <summary>
    /// Moves a titled band's divider up one row. The last row of each column in the band before
    /// moves to the front of the matching column here, and columns are created when missing. Does
    /// nothing for the first band or when the band before has no slots.
    /// </summary>
    private void MoveDividerUp(RelayoutBandViewModel? band)
    {
        if (band is null || !band.ShowTitle)
            return;
        int index = Bands.IndexOf(band);
        if (index <= 0)
            return;
        RelayoutBandViewModel above = Bands[index - 1];
        if (!above.Columns.Any(column => column.Slots.Count > 0))
            return;
        for (int column = 0; column < above.Columns.Count; column++)
        {
            List<RelayoutSlotViewModel> row = TakeLastRow(above.Columns[column]);
            if (row.Count == 0)
                continue;
            while (band.Columns.Count <= column)
                band.Columns.Add(NewColumn());
            // Cells beyond the receiving column's width come back from InsertRow and go onto the
            // end of the column they came from.
            foreach (RelayoutSlotViewModel slot in InsertRow(band.Columns[column], row, atStart: true))
                above.Columns[column].Slots.Add(slot);
        }
        SyncSlots();
    }
    /// <summary>
    /// Moves a titled band's divider down one row. The first row of each of its columns is appended
    /// to the matching column of the band before it in Bands. For the first band, a new untitled
    /// band is inserted at index 0 to take those rows.
    /// </summary>
    private void MoveDividerDown(RelayoutBandViewModel? band)
    {
        if (band is null || !band.ShowTitle)
            return;
        if (!band.Columns.Any(column => column.Slots.Count > 0))
            return;
        int index = Bands.IndexOf(band);
        RelayoutBandViewModel below;
        if (index <= 0)
        {
            below = new RelayoutBandViewModel();
            foreach (RelayoutColumnViewModel column in band.Columns)
                below.Columns.Add(NewColumn());
            Bands.Insert(0, below);
        }
        else
            below = Bands[index - 1];
        for (int column = 0; column < band.Columns.Count; column++)
        {
            List<RelayoutSlotViewModel> row = TakeFirstRow(band.Columns[column]);
            if (row.Count == 0)
                continue;
            while (below.Columns.Count <= column)
                below.Columns.Add(NewColumn());
            List<RelayoutSlotViewModel> next = InsertRow(below.Columns[column], row, atStart: false);
            // Leftover cells that did not fit are put back at the front of the source column in
            // their original order, hence the reverse loop.
            for (int i = next.Count - 1; i >= 0; i--)
                band.Columns[column].Slots.Insert(0, next[i]);
        }
        SyncSlots();
    }
    /// <summary>
    /// Shifts the boundary left. The left neighbour gives up the rightmost cell of each row, and
    /// this column receives it as a new leftmost grid column. Only titled columns that are not the
    /// first in their band can move.
    /// </summary>
    private void MoveColumnLeft(RelayoutColumnViewModel? column)
    {
        if (!TryFindColumn(column, out RelayoutBandViewModel? band, out int index) || index <= 0)
            return;
        TransferColumn(band!.Columns[index - 1], column!, takeFromRight: true, insertOnLeft: true);
        SyncSlots();
    }
    /// <summary>
    /// Shifts the boundary right. This column gives up the leftmost cell of each row, which becomes
    /// a new rightmost grid column of its left neighbour.
    /// </summary>
    private void MoveColumnRight(RelayoutColumnViewModel? column)
    {
        if (!TryFindColumn(column, out RelayoutBandViewModel? band, out int index) || index <= 0)
            return;
        TransferColumn(column!, band!.Columns[index - 1], takeFromRight: false, insertOnLeft: false);
        SyncSlots();
    }
    /// <summary>
    /// Finds the band holding a titled column and the column's index in it. Returns false for null,
    /// untitled or unknown columns.
    /// </summary>
    private bool TryFindColumn(RelayoutColumnViewModel? column, out RelayoutBandViewModel? band, out int index)
    {
        band = null;
        index = -1;
        if (column is null || !column.ShowTitle)
            return false;
        foreach (RelayoutBandViewModel candidate in Bands)
        {
            index = candidate.Columns.IndexOf(column);
            if (index >= 0)
            {
                band = candidate;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Removes the last row, which may be partial. Example: width 4 with 10 slots gives 10 % 4 = 2,
    /// so only the last 2 slots are taken; with 12 slots, all 4 are taken.
    /// </summary>
    private static List<RelayoutSlotViewModel> TakeLastRow(RelayoutColumnViewModel column)
    {
        int width = column.GridColumns;
        if (width < 1 || column.Slots.Count == 0)
            return new();
        int occupied = column.Slots.Count % width;
        int take = occupied == 0 ? width : occupied;
        var result = column.Slots.Skip(column.Slots.Count - take).ToList();
        for (int i = 0; i < take; i++)
            column.Slots.RemoveAt(column.Slots.Count - 1);
        return result;
    }
    /// <summary>
    /// Removes up to GridColumns slots from the front; a shorter column gives up everything it has.
    /// </summary>
    private static List<RelayoutSlotViewModel> TakeFirstRow(RelayoutColumnViewModel column)
    {
        int width = Math.Min(column.GridColumns, column.Slots.Count);
        if (width == 0)
            return new();
        var result = column.Slots.Take(width).ToList();
        for (int i = 0; i < width; i++)
            column.Slots.RemoveAt(0);
        return result;
    }
    /// <summary>
    /// Places exactly one row of the column's width, padding with empty slots when fewer were
    /// taken. Returns the taken slots that did not fit, for the caller to put back.
    /// </summary>
    private static List<RelayoutSlotViewModel> InsertRow(
        RelayoutColumnViewModel column,
        IReadOnlyList<RelayoutSlotViewModel> taken,
        bool atStart)
    {
        int width = Math.Max(1, SourceWidth(column));
        List<RelayoutSlotViewModel> placed = new();
        for (int i = 0; i < width; i++)
            placed.Add(i < taken.Count ? taken[i] : new RelayoutSlotViewModel(new ZoneSlot()));
        if (atStart)
        {
            // Inserting each slot at index 0 in reverse keeps the row's left-to-right order.
            for (int i = placed.Count - 1; i >= 0; i--)
                column.Slots.Insert(0, placed[i]);
        }
        else
        {
            foreach (RelayoutSlotViewModel slot in placed)
                column.Slots.Add(slot);
        }
        return taken.Skip(width).ToList();
    }
    /// <summary>
    /// Moves one grid column from source to target; source shrinks by one and target grows by one.
    /// A source one column wide, or an empty one, is left unchanged.
    /// </summary>
    private static void TransferColumn(
        RelayoutColumnViewModel source,
        RelayoutColumnViewModel target,
        bool takeFromRight,
        bool insertOnLeft)
    {
        int sourceWidth = SourceWidth(source);
        if (sourceWidth <= 1 || source.Slots.Count == 0)
            return;
        int targetWidth = SourceWidth(target);
        int targetRows = targetWidth < 1 || target.Slots.Count == 0 ? 0 : RowCount(target);
        int sourceRows = (source.Slots.Count + sourceWidth - 1) / sourceWidth;
        // When the target has rows, only that many rows give up a cell; otherwise every source row
        // does.
        int movableRows = targetRows > 0 ? Math.Min(sourceRows, targetRows) : sourceRows;
        if (movableRows < 1)
            return;
        List<RelayoutSlotViewModel> moved = new();
        List<RelayoutSlotViewModel> remaining = new();
        List<RelayoutSlotViewModel> overflow = new();
        for (int row = 0; row < sourceRows; row++)
        {
            int start = row * sourceWidth;
            int count = Math.Min(sourceWidth, source.Slots.Count - start);
            // Each row gives up its last present cell when taking from the right, or its first
            // otherwise.
            int takeColumn = takeFromRight ? count - 1 : 0;
            for (int column = 0; column < count; column++)
            {
                RelayoutSlotViewModel slot = source.Slots[start + column];
                if (row < movableRows && column == takeColumn)
                    moved.Add(slot);
                // Full rows below the moved ones give up the same cell too, kept after the grid,
                // so every row fits the narrower width.
                else if (column == takeColumn && count == sourceWidth)
                    overflow.Add(slot);
                else
                    remaining.Add(slot);
            }
        }
        source.Slots.Clear();
        // Example: width 3 with 7 slots, taking from the right, target 2 rows. Indices 2 and 5
        // move; the short third row keeps its single slot; 5 slots remain at width 2.
        source.GridColumns = sourceWidth - 1;
        foreach (RelayoutSlotViewModel slot in remaining.Concat(overflow))
            source.Slots.Add(slot);
        List<RelayoutSlotViewModel> oldTarget = target.Slots.ToList();
        int width = targetWidth + 1;
        target.Slots.Clear();
        target.GridColumns = width;
        // The target grows to as many rows as either side had. Missing old cells and rows with no
        // moved slot are filled with new empty slots.
        int rows = Math.Max(movableRows, targetRows);
        for (int row = 0; row < rows; row++)
        {
            int oldStart = targetWidth < 1 ? 0 : row * targetWidth;
            int oldCount = targetWidth < 1 || oldStart >= oldTarget.Count ? 0 : Math.Min(targetWidth, oldTarget.Count - oldStart);
            for (int column = 0; column < width; column++)
            {
                if ((insertOnLeft && column == 0) || (!insertOnLeft && column == width - 1))
                {
                    target.Slots.Add(row < moved.Count ? moved[row] : new RelayoutSlotViewModel(new ZoneSlot()));
                    continue;
                }
                int index = insertOnLeft ? column - 1 : column;
                target.Slots.Add(index < oldCount ? oldTarget[oldStart + index] : new RelayoutSlotViewModel(new ZoneSlot()));
            }
        }
    }
    /// <summary>
    /// Titled columns can have GridColumns 0; their width is then taken as their slot count.
    /// </summary>
    private static int SourceWidth(RelayoutColumnViewModel column) =>
        column.GridColumns > 0 ? column.GridColumns : column.Slots.Count;
    /// <summary>
    /// After confirmation, empties every slot of the zone on screen. The band and column structure
    /// stays as it is.
    /// </summary>
    private void Reset()
    {
        if (!ConfirmDialog.Ask("Reset layout?", "RELAYOUT TABLES"))
            return;
        foreach (var slot in Slots)
        {
            slot.TableId = 0; slot.Name = ""; slot.TextColor = ""; slot.Dropped = false;
        }
        RefreshUnplaced();
    }
    private void Apply()
    {
        StoreDraft(_selectedZoneId);
        // The key list is copied first, because switching SelectedZoneId below writes to _drafts.
        foreach (int zoneId in _drafts.Keys.ToList())
        {
            if (ZoneComplete(zoneId))
                continue;
            // Shows the first drafted zone with a table left unplaced, then stops without saving.
            if (_selectedZoneId != zoneId)
                SelectedZoneId = zoneId;
            AlertDialog.Show("All tables must be selected.", "RELAYOUT TABLES");
            return;
        }
        List<ZoneLayout> saved = _layouts.Select(CloneLayout).ToList();
        foreach (KeyValuePair<int, List<ZoneSlot>> pair in _drafts)
        {
            ZoneLayout next = new()
            {
                ZoneId = pair.Key,
                Zones = pair.Value.Select(CloneSlot).ToList(),
            };
            int index = saved.FindIndex(x => x.ZoneId == pair.Key);
            if (index >= 0) saved[index] = next;
            else saved.Add(next);
        }
        SavedLayouts = saved;
        // The current zone's draft was just stored, so First always finds it.
        Result = saved.First(x => x.ZoneId == _selectedZoneId);
        RequestClose?.Invoke(true);
    }
    /// <summary>
    /// Rebuilds the bands for a zone. It reads, in order of preference, its draft, its saved
    /// layout, or _minSlots empty slots, cloning each so edits stay separate.
    /// </summary>
    private void LoadZone(int zoneId)
    {
        List<ZoneSlot> source;
        if (_drafts.TryGetValue(zoneId, out List<ZoneSlot>? draft))
            source = draft.Select(CloneSlot).ToList();
        else
        {
            ZoneLayout? saved = _layouts.FirstOrDefault(x => x.ZoneId == zoneId);
            source = saved?.Zones.Select(CloneSlot).ToList() ?? new();
            if (source.Count == 0)
            {
                source = Enumerable.Range(0, _minSlots).Select(_ => new ZoneSlot()).ToList();
            }
        }
        // Trailing empty slots are trimmed, dividers kept. RestoreFullWidth later pads the rows
        // back to full width.
        while (source.Count > 0 && source[^1].TableId <= 0 && !source[^1].IsDivider)
            source.RemoveAt(source.Count - 1);
        Bands.Clear();
        RelayoutBandViewModel? current = null;
        RelayoutColumnViewModel? column = null;
        foreach (ZoneSlot slot in source)
        {
            // Only divider slots start bands or columns. An unnamed horizontal divider sets the
            // width of the current column, creating a band and column if needed; a width of 0
            // leaves it unchanged.
            if (slot.IsDivider && !slot.Vertical && string.IsNullOrWhiteSpace(slot.Name))
            {
                // Widening marker: the next normal band starts at this width.
                current ??= new();
                if (!Bands.Contains(current))
                    Bands.Add(current);
                column ??= NewColumn("", false, slot.Columns);
                if (!current.Columns.Contains(column))
                    current.Columns.Add(column);
                if (slot.Columns > 0)
                    column.GridColumns = slot.Columns;
                continue;
            }
            // A named horizontal divider starts a new titled band with one column. A stored width
            // of 0 means full width and becomes ColumnCount in RestoreFullWidth.
            if (slot.IsDivider && !slot.Vertical)
            {
                current = new RelayoutBandViewModel
                {
                    Title = slot.Name?.Trim() ?? "",
                    ShowTitle = true,
                };
                column = NewColumn("", false, slot.Columns);
                current.Columns.Add(column);
                Bands.Add(current);
                continue;
            }
            if (slot.IsDivider && slot.Vertical)
            {
                // A vertical divider opens a new sub-column on the current row.
                current ??= new();
                if (!Bands.Contains(current))
                    Bands.Add(current);
                column = NewColumn(slot.Name?.Trim() ?? "", true, slot.Columns);
                current.Columns.Add(column);
                continue;
            }
            // An ordinary slot joins the current column, creating an untitled band and a
            // ColumnCount-wide column when none exists yet.
            current ??= new();
            if (!Bands.Contains(current))
                Bands.Add(current);
            column ??= NewColumn("");
            if (!current.Columns.Contains(column))
                current.Columns.Add(column);
            column.Slots.Add(new RelayoutSlotViewModel(slot));
        }
        // At least one band, each with at least one column, must always exist; AddLine and the
        // divider commands read Bands[^1] and Columns[0].
        if (Bands.Count == 0)
        {
            current = new RelayoutBandViewModel();
            column = NewColumn("");
            AddEmptyRow(column);
            current.Columns.Add(column);
            Bands.Add(current);
        }
        foreach (RelayoutBandViewModel band in Bands)
        {
            if (band.Columns.Count == 0)
            {
                RelayoutColumnViewModel defaultColumn = NewColumn("");
                AddEmptyRow(defaultColumn);
                band.Columns.Add(defaultColumn);
            }
            foreach (RelayoutColumnViewModel floorColumn in band.Columns)
                RestoreFullWidth(floorColumn);
        }
        ApplyTextColors();
        SyncSlots();
        RefreshUnplaced();
    }
    /// <summary>
    /// Text colours are not stored in drafts, so they are looked up again by table id. Ids not in
    /// _tables get an empty colour. ToDictionary throws if two tables share an id.
    /// </summary>
    private void ApplyTextColors()
    {
        Dictionary<int, string> colors = _tables.ToDictionary(table => table.Id, table => table.TextColor);
        foreach (RelayoutSlotViewModel slot in Bands.SelectMany(band => band.Columns).SelectMany(column => column.Slots))
            slot.TextColor = slot.TableId > 0
                && colors.TryGetValue(slot.TableId, out string? color)
                ? color
                : "";
    }
    private void MatchFloorColumn(RelayoutColumnViewModel column)
    {
        if (column.Slots.Count == 0)
            return;
        int width = column.GridColumns > 0 ? column.GridColumns : ColumnCount;
        int used = 0;
        for (int i = 0; i < column.Slots.Count; i++)
            if (column.Slots[i].TableId > 0)
                used = Math.Max(used, (i % width) + 1);
        if (used <= 0)
        {
            column.GridColumns = width;
            return;
        }
        if (used < width)
        {
            // Bands are top aligned grids. Remove the empty width tail from
            // every row while preserving the occupied tables exactly.
            List<RelayoutSlotViewModel> trimmed = column.Slots
                .Where((_, index) => index % width < used)
                .ToList();
            column.Slots.Clear();
            foreach (RelayoutSlotViewModel slot in trimmed)
                column.Slots.Add(slot);
        }
        while (column.Slots.Count > 0 && column.Slots[^1].TableId <= 0)
            column.Slots.RemoveAt(column.Slots.Count - 1);
        column.GridColumns = used;
    }
    /// <summary>
    /// Widens a column to ColumnCount, keeping each slot in its row and column and padding every
    /// row with empty slots. Example: width 4 with 6 slots gives 2 rows, filled to 4 + 6 and 2 + 8,
    /// so 20 slots at width 10.
    /// </summary>
    private void RestoreFullWidth(RelayoutColumnViewModel column)
    {
        // A width-0 column with no slots stays as it is; one with slots is treated as ColumnCount
        // wide.
        if (column.GridColumns < 1 && column.Slots.Count == 0)
            return;
        if (column.GridColumns < 1)
            column.GridColumns = ColumnCount;
        int oldWidth = column.GridColumns;
        int fullWidth = ColumnCount;
        List<RelayoutSlotViewModel> slots = column.Slots.ToList();
        int rows = slots.Count == 0 ? 1 : (slots.Count + oldWidth - 1) / oldWidth;
        if (oldWidth == fullWidth && slots.Count == rows * fullWidth)
            return;
        column.Slots.Clear();
        column.GridColumns = fullWidth;
        for (int row = 0; row < rows; row++)
        {
            int start = row * oldWidth;
            int count = Math.Min(oldWidth, Math.Max(0, slots.Count - start));
            for (int column_i = 0; column_i < count; column_i++)
                column.Slots.Add(slots[start + column_i]);
            for (int column_i = count; column_i < fullWidth; column_i++)
                column.Slots.Add(new RelayoutSlotViewModel(new ZoneSlot()));
        }
    }
    private static int RowCount(RelayoutColumnViewModel column) =>
        column.GridColumns < 1 || column.Slots.Count == 0
            ? 0
            : (column.Slots.Count + column.GridColumns - 1) / column.GridColumns;
    /// <summary>
    /// Slots lists the cells band by band, column by column. Each column's slots appear in one
    /// block, not interleaved by screen row.
    /// </summary>
    private void SyncSlots()
    {
        Slots.Clear();
        foreach (RelayoutBandViewModel band in Bands)
            foreach (RelayoutColumnViewModel column in band.Columns)
                foreach (RelayoutSlotViewModel slot in column.Slots)
                    Slots.Add(slot);
    }
    /// <summary>
    /// Flattens the bands into one ZoneSlot list. A titled band writes a horizontal divider. An
    /// untitled band whose first column is not full width writes an unnamed divider with that
    /// width. A titled column writes a vertical divider before its slots. LoadZone reads back
    /// exactly these markers.
    /// </summary>
    private void StoreDraft(int zoneId)
    {
        List<ZoneSlot> slots = new();
        foreach (RelayoutBandViewModel band in Bands)
        {
            if (band.ShowTitle)
                slots.Add(new ZoneSlot { Divider = true, Name = band.Title, Columns = WidthMarker(band.Columns[0]) });
            else if (band.Columns.Count > 0 && band.Columns[0].GridColumns != ColumnCount)
                // Preserve widening of a band's first divider-line column.
                slots.Add(new ZoneSlot { Divider = true, Columns = band.Columns[0].GridColumns });
            foreach (RelayoutColumnViewModel column in band.Columns)
            {
                if (column.ShowTitle)
                    slots.Add(new ZoneSlot { Divider = true, Vertical = true, Name = column.Title, Columns = WidthMarker(column) });
                foreach (RelayoutSlotViewModel slot in column.Slots)
                    slots.Add(new ZoneSlot { TableId = slot.TableId, Name = slot.Name, Dropped = slot.Dropped });
            }
        }
        _drafts[zoneId] = slots;
    }
    /// <summary>
    /// True when every table of the zone appears in its draft.
    /// </summary>
    private bool ZoneComplete(int zoneId)
    {
        HashSet<int> placed = _drafts[zoneId].Where(s => s.TableId > 0).Select(s => s.TableId).ToHashSet();
        return TablesFor(zoneId).All(t => placed.Contains(t.Id));
    }
    /// <summary>
    /// Without a zone list, zone 0 means all tables; otherwise tables are matched on ZoneId.
    /// </summary>
    private IEnumerable<PosTable> TablesFor(int zoneId) =>
        _zones.Count == 0 ? _tables.Where(t => zoneId == 0 || t.ZoneId == zoneId) : _tables.Where(t => t.ZoneId == zoneId);
    /// <summary>
    /// Lists the current zone's tables, in _tables order, that no slot in Slots holds; Place takes
    /// the first of them.
    /// </summary>
    private void RefreshUnplaced()
    {
        HashSet<int> used = Slots.Where(s => s.TableId > 0).Select(s => s.TableId).ToHashSet();
        Unplaced.Clear();
        foreach (var table in TablesFor(_zoneId).Where(t => !used.Contains(t.Id)))
            Unplaced.Add(table);
    }
    private static ZoneLayout CloneLayout(ZoneLayout layout) => new()
    {
        ZoneId = layout.ZoneId,
        Zones = layout.Zones.Select(CloneSlot).ToList(),
    };
    private static ZoneSlot CloneSlot(ZoneSlot slot) => new()
    {
        TableId = slot.TableId,
        Name = slot.Name,
        Dropped = slot.Dropped,
        Divider = slot.Divider,
        Vertical = slot.Vertical,
        Columns = slot.Columns,
    };
    /// <summary>
    /// Full width is written as 0, which LoadZone turns back into ColumnCount.
    /// </summary>
    private int WidthMarker(RelayoutColumnViewModel column) =>
        column.GridColumns == ColumnCount ? 0 : column.GridColumns;
}
