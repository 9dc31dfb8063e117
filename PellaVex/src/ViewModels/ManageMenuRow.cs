/*
 * Wraps one MenuItem as an editable row for the Manage Menu list. The constructor copies the
 * item's resolved values into fields, and the setters change only those fields. SetImage is the
 * only member that writes back into the item. The image URL and the stripe colour are computed,
 * and are re-announced when their inputs change.
 */
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>One row in the Manage Menu list.</summary>
public sealed class ManageMenuRow : ViewModelBase
{
    private string _name;
    private string _priceText;
    private bool _isBest;
    private int _stock;
    private int _placeId;
    private int _placeId2;
    private int _priority;
    private bool _isEven;

    public ManageMenuRow(MenuItem item)
    {
        Item = item;
        _name = item.ResolvedName;
        // Price is held as text with two decimals, so a resolved price of 4.5 shows as "4.50".
        _priceText = item.ResolvedPrice.ToString("0.00");
        // Only a flag value of exactly 1 counts as best; any other value reads false.
        _isBest = item.ResolvedBest == 1;
        _stock = item.OutOfStock == 1 ? 0 : 1; // 1 = stocked, 0 = out (UI semantics)
        _placeId = item.PlaceId;
        _placeId2 = item.PlaceId2;
        _priority = item.Priority;
    }

    public MenuItem Item { get; }
    public int ItemId => Item.ResolvedId;

    public string ImageUrl => MenuImageUrl.Resolve(Item.ResolvedImage);
    /// <summary>
    /// HasImage is false when MenuImageUrl.Resolve yields null, empty or whitespace.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);

    /// <summary>
    /// The same name goes into both image fields. ImageUrl and HasImage are then re-announced,
    /// because both are computed from the item rather than stored.
    /// </summary>
    public void SetImage(string? fileName)
    {
        Item.Image = fileName;
        Item.PicFilename = fileName;
        RaisePropertyChanged(nameof(ImageUrl));
        RaisePropertyChanged(nameof(HasImage));
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string PriceText
    {
        get => _priceText;
        set => SetProperty(ref _priceText, value);
    }

    public bool IsBest
    {
        get => _isBest;
        set => SetProperty(ref _isBest, value);
    }

    /// <summary>1 = stocked, 0 = out of stock.</summary>
    public int Stock
    {
        get => _stock;
        set => SetProperty(ref _stock, value);
    }

    public int PlaceId
    {
        get => _placeId;
        set => SetProperty(ref _placeId, value);
    }

    public int PlaceId2
    {
        get => _placeId2;
        set => SetProperty(ref _placeId2, value);
    }

    public int Priority
    {
        get => _priority;
        set => SetProperty(ref _priority, value);
    }

    public bool IsEven
    {
        get => _isEven;
        set
        {
            // RowBackground depends on IsEven, so it is re-announced only when the stripe actually
            // flips.
            if (SetProperty(ref _isEven, value))
                RaisePropertyChanged(nameof(RowBackground));
        }
    }

    /// <summary>Alternating row stripe: even rows light grey, odd rows white.</summary>
    public string RowBackground => IsEven ? "#F8F8F8" : "#FFFFFF";
}
