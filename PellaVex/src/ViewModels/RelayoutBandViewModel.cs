/*
 * View models for editing a table layout, nested as a band holding columns and each column holding
 * slots. The observable collections let the view follow slots being added or moved. Each slot
 * raises change events for its derived Label, HasTextColor and NameBrush whenever the stored
 * values they depend on change.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

public sealed class RelayoutSlotViewModel : ViewModelBase
{
    /// <summary>
    /// Only the id, name and dropped flag are copied from the zone slot, so TextColor starts empty
    /// until it is set.
    /// </summary>
    public RelayoutSlotViewModel(ZoneSlot slot)
    {
        _tableId = slot.TableId;
        _name = slot.Name;
        _dropped = slot.Dropped;
    }

    private int _tableId;
    public int TableId
    {
        get => _tableId;
        // Label and HasTextColor are both derived from TableId, so a change here also refreshes
        // them.
        set { if (SetProperty(ref _tableId, value)) { RaisePropertyChanged(nameof(Label)); RaisePropertyChanged(nameof(HasTextColor)); } }
    }

    private string _name = "";
    public string Name
    {
        get => _name;
        set { if (SetProperty(ref _name, value)) RaisePropertyChanged(nameof(Label)); }
    }

    private string _textColor = "";
    public string TextColor
    {
        get => _textColor;
        set
        {
            // The value is normalized before it is compared, so inputs that normalize to the
            // current value raise no change.
            var n = TableTextColors.Normalize(value);
            if (!SetProperty(ref _textColor, n))
                return;
            RaisePropertyChanged(nameof(NameBrush));
            RaisePropertyChanged(nameof(HasTextColor));
        }
    }

    private bool _dropped;
    public bool Dropped
    {
        get => _dropped;
        set => SetProperty(ref _dropped, value);
    }

    /// <summary>
    /// A slot with no table (id zero or less) shows "+". Otherwise it shows its name, or the id
    /// when the name is blank.
    /// </summary>
    public string Label => TableId <= 0
        ? "+"
        : (string.IsNullOrWhiteSpace(Name) ? TableId.ToString() : Name);

    public bool HasTextColor => TableId > 0 && TableTextColors.HasColor(TextColor);

    public Brush? NameBrush => TableTextColors.Brush(TextColor);
}

public sealed class RelayoutColumnViewModel : ViewModelBase
{
    private string _title = "";
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private bool _showTitle;
    public bool ShowTitle
    {
        get => _showTitle;
        set => SetProperty(ref _showTitle, value);
    }

    private int _gridColumns = 1;
    public int GridColumns
    {
        // The column count is clamped to zero or more both when stored and when read. It defaults
        // to 1.
        get => Math.Max(0, _gridColumns);
        set => SetProperty(ref _gridColumns, Math.Max(0, value));
    }

    public ObservableCollection<RelayoutSlotViewModel> Slots { get; } = new();
}

public sealed class RelayoutBandViewModel : ViewModelBase
{
    private string _title = "";
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public ObservableCollection<RelayoutColumnViewModel> Columns { get; } = new();

    private bool _showTitle;
    public bool ShowTitle
    {
        get => _showTitle;
        set => SetProperty(ref _showTitle, value);
    }
}
