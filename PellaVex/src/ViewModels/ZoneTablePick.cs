using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>
/// A table's tick box in one zone of the Edit Zone dialog. Ticking by the user reports back
/// through the assign callback; the view model's own changes use SetAssignedSilent so they do not
/// loop back.
/// </summary>
public sealed class ZoneTablePick : ViewModelBase
{
    private readonly int _zoneId;
    private readonly Action<int, int, bool> _assign;
    private bool _isAssigned;
    private bool _isShown = true;

    public ZoneTablePick(PosTable table, int zoneId, Action<int, int, bool> assign)
    {
        Table = table;
        _zoneId = zoneId;
        _assign = assign;
        _isAssigned = table.ZoneId == zoneId;
    }

    public PosTable Table { get; }

    public string Label => string.IsNullOrWhiteSpace(Table.DisplayName)
        ? DisplayNameHelper.FromTableName(Table.Name)
        : Table.DisplayName;

    public bool IsAssigned
    {
        get => _isAssigned;
        set
        {
            if (SetProperty(ref _isAssigned, value))
                _assign(Table.Id, _zoneId, value);
        }
    }

    public bool IsShown => _isShown;

    public void SetAssignedSilent(bool assigned) =>
        SetProperty(ref _isAssigned, assigned, nameof(IsAssigned));

    public void SetShown(bool shown) => SetProperty(ref _isShown, shown, nameof(IsShown));
}
