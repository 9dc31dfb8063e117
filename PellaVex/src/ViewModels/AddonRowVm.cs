/*
 * Wraps a menu item as a bindable add-on row exposing its resolved name, its price formatted
 * through Money.FormatRm, and a count that raises change notifications.
 */
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

public sealed class AddonRowVm : ViewModelBase
{
    public MenuItem Item { get; init; } = null!;
    public string Name => Item.ResolvedName;
    public string PriceText => Money.FormatRm((decimal)Item.ResolvedPrice);

    private int _count;

    public int Count
    {
        get => _count;
        set => SetProperty(ref _count, value);
    }
}
