/*
 * Wraps a POS order item and its category id for display, exposing invariant-culture text and
 * discount flags derived from the item, plus a selection flag. Since item fields aren't observed,
 * callers must call Refresh after changing the item.
 */
using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>
/// Observable wrapper around a Mini Mart draft line for selection/edit.
/// </summary>
public sealed class MiniMartLineViewModel : ViewModelBase
{
    private bool _isSelected;

    public MiniMartLineViewModel(PosOrderItem item, int categoryId)
    {
        Item = item;
        CategoryId = categoryId;
    }

    public PosOrderItem Item { get; }
    public int CategoryId { get; }
    /// <summary>
    /// Price editing is allowed only when the category id is exactly 256.
    /// </summary>
    public bool CanEditPrice => CategoryId == 256;
    public bool HasItemDiscount => !string.IsNullOrWhiteSpace(Item.DisValue);

    /// <summary>
    /// A DisType of "1" means cash and "0" means percent; any other value, including null, makes
    /// both flags false.
    /// </summary>
    public bool IsItemDiscountCash => Item.DisType == "1";
    public bool IsItemDiscountPercent => Item.DisType == "0";

    public string ItemNumberText => Item.ItemId.ToString(CultureInfo.InvariantCulture);
    public string Name => Item.Name;
    /// <summary>
    /// Always two decimals with a dot separator, so 3.5 shows as 3.50.
    /// </summary>
    public string PriceText => Item.Price.ToString("0.00", CultureInfo.InvariantCulture);
    public string QtyText => Item.Count.ToString(CultureInfo.InvariantCulture);
    public string DisValue => Item.DisValue ?? "";
    public string TotalText => Item.AmountDue.ToString("0.00", CultureInfo.InvariantCulture);

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Call after changing price, count, discount or amount due; Name and ItemNumberText are not
    /// re-raised.
    /// </summary>
    public void Refresh()
    {
        RaisePropertyChanged(nameof(PriceText));
        RaisePropertyChanged(nameof(QtyText));
        RaisePropertyChanged(nameof(DisValue));
        RaisePropertyChanged(nameof(TotalText));
        RaisePropertyChanged(nameof(HasItemDiscount));
        RaisePropertyChanged(nameof(IsItemDiscountCash));
        RaisePropertyChanged(nameof(IsItemDiscountPercent));
    }
}
