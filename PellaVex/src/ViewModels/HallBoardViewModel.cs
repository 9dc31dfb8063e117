/*
 * Builds a pick-board copy of the live table floor for one mode and the table of the current order
 * (HostId). The constructor mirrors the floor's sections, columns and slots into HallSection,
 * HallColumn and HallCell, and CreateCell decides for each slot whether it is the source and
 * whether it can be picked. The view calls Fit when sizes change to recompute card and panel
 * sizes, Toggle on each card click, and Confirm to validate the picks and get the table ids to act
 * on. Confirm and Toggle report through Message.
 */
using System.Collections.ObjectModel;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>
/// Board mode: Separate lets you pick any table besides the current one;
/// Move and Join pick tables to move or join into; Select is the plain floor.
/// </summary>
public enum HallBoardMode
{
    /// <summary>
    /// In Select mode CreateCell makes no cell pickable, so Toggle ignores every click.
    /// </summary>
    Select,
    Separate,
    Move,
    Join,
}

/// <summary>One item line shown on a hall card.</summary>
public sealed class HallLine
{
    public HallLine(string name, int count)
    {
        Name = name;
        Count = count;
    }

    public string Name { get; }
    public int Count { get; }
}

/// <summary>
/// One mini table-floor card in the board. Empty slots are never pickable.
/// </summary>
public sealed class HallCell : ViewModelBase
{
    private bool _picked;

    public HallCell(TableSlotViewModel slot, bool isSource, bool canPick, bool picked)
    {
        Slot = slot;
        IsSource = isSource;
        CanPick = canPick && !slot.IsEmpty;
        // Sets the field directly, so the initial pick raises no change notifications.
        _picked = picked;
    }

    public TableSlotViewModel Slot { get; }
    public bool IsSource { get; }
    public bool CanPick { get; }
    public bool IsEmpty => Slot.IsEmpty;
    public string DisplayName => Slot.DisplayName;
    public bool ShowOrderInfo => Slot.ShowOrderInfo;
    public bool ShowReserved => Slot.ShowReserved;
    public bool HasJoinColor => Slot.HasJoinColor;
    public System.Windows.Media.Brush JoinBrush => Slot.JoinBrush;
    public System.Windows.Media.Brush TimeStripBrush => Slot.TimeStripBrush;
    public string AmountText => Slot.AmountText;
    public string OrderTimeText => Slot.OrderTimeText;
    public bool IsBranch113 => Slot.IsBranch113;
    public int TableId => Slot.TableId;

    /// <summary>The border mark: the source table and checked targets.</summary>
    public bool IsSelected => IsSource || IsPicked;

    public bool IsPicked
    {
        get => _picked;
        set
        {
            // IsSelected is computed from IsPicked, so its change is raised too, and only when the
            // value really changed.
            if (SetProperty(ref _picked, value)) RaisePropertyChanged(nameof(IsSelected));
        }
    }

    public bool Updated { get; set; }

    /// <summary>
    /// Raw order items for the card; RefreshLines must be called after filling this list for Lines
    /// and HasLines to update.
    /// </summary>
    public List<PosOrderItem> Items { get; } = new();

    public ObservableCollection<HallLine> Lines { get; } = new();

    public bool HasLines => Lines.Count > 0;

    public void RefreshLines()
    {
        Lines.Clear();
        foreach (var line in Items)
        {
            // Items with a zero or negative count are left off the card.
            if (line.Count > 0) Lines.Add(new HallLine(line.Name, line.Count));
        }
        // HasLines is computed from Lines, so its change is raised by hand after the rebuild.
        RaisePropertyChanged(nameof(HasLines));
    }
}

public sealed class HallColumn : ViewModelBase
{
    private double _panelWidth = 1;

    public ObservableCollection<HallCell> Cells { get; } = new();
    public string Title { get; init; } = "";
    public bool ShowTitle { get; init; }
    /// <summary>
    /// Fit uses this to size the panel as max(1, GridColumns) × Stride.
    /// </summary>
    public int GridColumns { get; init; } = 10;

    public double PanelWidth
    {
        get => _panelWidth;
        set => SetProperty(ref _panelWidth, value);
    }
}

public sealed class HallSection
{
    public ObservableCollection<HallColumn> Columns { get; } = new();
    public string Title { get; init; } = "";
    public bool ShowTitle { get; init; }
}

/// <summary>
/// The Select / Separate / Move / Join board over the live table floor.
/// </summary>
public sealed class HallBoardViewModel : ViewModelBase
{
    /// <summary>
    /// Card and seat-row sizes used until the first Fit call replaces them.
    /// </summary>
    private double _cardWidth = 92;
    private double _cardHeight = 104;
    private double _stride = 98;
    private double _sequenceCardWidth = 192;
    private double _sequenceCardHeight = 150;
    private double _sequenceHostWidth = 192;
    private string _message = "";

    public HallBoardViewModel(TableFloorViewModel floor, HallBoardMode mode, int hostId)
    {
        Mode = mode;
        HostId = hostId;
        IsCustom = floor.IsCustomMode;
        // Only Join gets its own texts; Select, Separate and Move all show "Move Table" and
        // "Move".
        Title = mode == HallBoardMode.Join ? "Join Tables" : "Move Table";
        ConfirmText = mode == HallBoardMode.Join ? "Join" : "Move";
        foreach (var section in floor.Sections)
        {
            var s = new HallSection { Title = section.Title, ShowTitle = section.ShowTitle };
            foreach (var col in section.Columns)
            {
                var c = new HallColumn
                {
                    Title = col.Title,
                    ShowTitle = col.ShowTitle,
                    GridColumns = col.GridColumns,
                };
                foreach (var slot in col.Slots)
                {
                    // Each floor slot gets exactly one cell, so the board keeps the floor's order
                    // and layout.
                    c.Cells.Add(CreateCell(slot, mode, hostId));
                }
                s.Columns.Add(c);
            }
            Sections.Add(s);
        }
    }

    public ObservableCollection<HallSection> Sections { get; } = new();

    public HallBoardMode Mode { get; }
    /// <summary>The current order's table: never picked as a join/move target.</summary>
    public int HostId { get; }
    public bool IsCustom { get; }
    public string Title { get; }
    public string ConfirmText { get; }

    public double CardWidth
    {
        get => _cardWidth;
        private set => SetProperty(ref _cardWidth, value);
    }

    public double CardHeight
    {
        get => _cardHeight;
        private set => SetProperty(ref _cardHeight, value);
    }

    /// <summary>Card center spacing inside the board.</summary>
    public double Stride
    {
        get => _stride;
        private set => SetProperty(ref _stride, value);
    }

    public double SequenceCardWidth
    {
        get => _sequenceCardWidth;
        private set => SetProperty(ref _sequenceCardWidth, value);
    }

    public double SequenceCardHeight
    {
        get => _sequenceCardHeight;
        private set => SetProperty(ref _sequenceCardHeight, value);
    }

    /// <summary>Width of the seat row panel.</summary>
    public double SequenceHostWidth
    {
        get => _sequenceHostWidth;
        private set => SetProperty(ref _sequenceHostWidth, value);
    }

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// Evaluated again on each enumeration, flattening every column of every section.
    /// </summary>
    public IEnumerable<HallCell> Cells => Sections.SelectMany(section => section.Columns).SelectMany(column => column.Cells);

    /// <summary>
    /// Sizes cards and column panels from the live floor width: narrow layout
    /// when the host window is at most 1100 wide, otherwise one tenth of the row.
    /// </summary>
    public void Fit(double innerWidth, double hostWindowWidth)
    {
        // A zero or negative width leaves all sizes as they are.
        if (innerWidth <= 0) return;

        // A host window width of 0 or less skips the narrow layout and takes the wide branch.
        if (hostWindowWidth > 0 && hostWindowWidth <= PosLayout.FullScreenMaxWidth)
        {
            var (width, stride, height) = PosLayout.FitNarrowTable(innerWidth);
            CardWidth = width;
            CardHeight = height;
            Stride = stride;
        }
        else
        {
            CardHeight = PosLayout.TableCompactCardHeight(innerWidth);
            // Example: an inner width of 980 gives Stride 98 and CardWidth 92; a stride under 6
            // clamps the card width to 0.
            Stride = innerWidth / 10.0;
            CardWidth = Math.Max(0, Stride - 6);
        }

        var seats = PosLayout.TableSequenceColumns(innerWidth);
        SequenceCardWidth = PosLayout.TableSequenceCardWidth(innerWidth, seats);
        SequenceCardHeight = PosLayout.TableSequenceCardHeight(SequenceCardWidth);
        SequenceHostWidth = PosLayout.TableSequencePanelWidth(seats, SequenceCardWidth);

        foreach (var column in Sections.SelectMany(section => section.Columns))
        {
            // Example: 10 grid columns at stride 98 give a panel width of 980; a GridColumns of 0
            // or less still gets one stride.
            column.PanelWidth = Math.Max(1, column.GridColumns) * Stride;
        }
    }

    /// <summary>
    /// Clicking a card toggles it. Move keeps at most one target checked.
    /// </summary>
    public void Toggle(HallCell cell)
    {
        // Null and unpickable cells, including the source and empty slots, are ignored and Message
        // is left as it is.
        if (cell == null || !cell.CanPick) return;
        if (Mode == HallBoardMode.Move)
        {
            // Move clears every non-source pick before toggling, so clicking the target that is
            // already picked clears it and then picks it again, leaving it picked.
            foreach (var c in Cells)
            {
                if (!c.IsSource) c.IsPicked = false;
            }
        }
        cell.IsPicked = !cell.IsPicked;
        Message = "";
    }

    /// <summary>
    /// Validates the picked tables and returns the ids to act on, or null with a message.
    /// </summary>
    public IReadOnlyList<int>? Confirm()
    {
        // Only positive table ids count, and Distinct collapses cells that share an id.
        var chosen = Cells.Where(cell => cell.IsPicked && cell.TableId > 0)
            .Select(cell => cell.TableId).Distinct().ToList();

        if (Mode == HallBoardMode.Join)
        {
            // In Join a positive HostId's source cell starts picked and can never be toggled, so
            // its id is already in the list and one picked table is enough to pass.
            if (chosen.Count < 2)
            {
                Message = "Please Select Join Tables";
                return null;
            }
            return chosen;
        }

        // Separate and Move both land here. FirstOrDefault returns 0 when no other id is picked,
        // which the check below catches; in Separate only the first other id is returned.
        var target = chosen.FirstOrDefault(id => id != HostId);
        if (target <= 0)
        {
            Message = "Select an empty table";
            return null;
        }
        return new[] { target };
    }

    private static HallCell CreateCell(TableSlotViewModel slot, HallBoardMode mode, int hostId)
    {
        // A table id of 0 or less never counts as the source, even when HostId is 0.
        var isSource = slot.TableId > 0 && slot.TableId == hostId;
        // A slot that shows order info counts as busy.
        var busy = slot.ShowOrderInfo;
        // Move allows only free tables, Join only busy ones, Separate any table but the source,
        // and Select none.
        var canPick = mode switch
        {
            HallBoardMode.Separate => !isSource,
            HallBoardMode.Move => !isSource && !busy,
            HallBoardMode.Join => !isSource && busy,
            _ => false,
        };
        // Only in Join does the source start picked, so it carries the border mark and is included
        // in Confirm's ids.
        return new HallCell(slot, isSource, canPick, isSource && mode == HallBoardMode.Join);
    }
}
