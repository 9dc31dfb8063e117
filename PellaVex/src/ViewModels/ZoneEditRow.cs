using System.Collections.ObjectModel;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>
/// One zone in the Edit Zone dialog. The name is written straight to the zone, so the zones the
/// dialog returns carry the edited names.
/// </summary>
public sealed class ZoneEditRow : ViewModelBase
{
    private bool _showFillRemaining;

    public ZoneEditRow(TableZone zone) => Zone = zone;

    public TableZone Zone { get; }
    public int Id => Zone.Id;

    public string Name
    {
        get => Zone.Name;
        set
        {
            if (Zone.Name == value) return;
            Zone.Name = value ?? "";
            RaisePropertyChanged();
        }
    }

    /// <summary>One tick box per table; the view model rebuilds them when zones change.</summary>
    public ObservableCollection<ZoneTablePick> Picks { get; } = new();

    public bool ShowFillRemaining => _showFillRemaining;

    public void SetShowFillRemaining(bool show) =>
        SetProperty(ref _showFillRemaining, show, nameof(ShowFillRemaining));
}
