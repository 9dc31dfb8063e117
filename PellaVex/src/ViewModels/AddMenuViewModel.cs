/*
 * Backs an add-or-edit dialog for one menu item. The constructor removes duplicate categories,
 * builds addon and drink pick lists, chooses a starting category and copies an edited item's
 * values into the backing fields. Property setters keep the form state, and changes to Name and
 * Price re-check SaveCommand through CanSave. SaveAsync posts every field as a form to
 * "/Items/add". On success it writes the values back into the edited MenuItem and raises
 * RequestClose(true).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class AddMenuViewModel : ViewModelBase
{
    private readonly RestApiService _api;
    private readonly string _token;
    private readonly int _branchSn;
    /// <summary>
    /// Null means a new item, which is posted with item id 0. Otherwise this same instance is
    /// updated in place after a successful save.
    /// </summary>
    private readonly MenuItem? _item;

    private string _name = "";
    private string _price = "";
    private string _sst = "0";
    private int _categoryId;
    private int _placeId = EnumPlaceId.Kitchen;
    private string _description = "";
    private string _barcode = "";
    /// <summary>
    /// New items start visible online and on the POS menu, since 1 is the "Yes" value in YesNo.
    /// </summary>
    private int _visibleOnline = 1;
    private int _visiblePos = 1;
    private int _individual;
    private int _reduce;
    private string _selections = "";
    private string _flavors = "";
    private string _options = "";
    private int _maxAddons;
    private string _reduceItems = "";
    private string _status = "";

    public AddMenuViewModel(MenuItem? item, IReadOnlyList<MenuItem> menus, IReadOnlyList<Category> categories,
                            RestApiService api, string token, int branchSn, int selectedCategoryId)
    {
        _api = api;
        _token = token;
        _branchSn = branchSn;
        _item = item;
        // One row per resolved category id.
        Categories = categories
            .Where(c => c.ResolvedId > 0 || c.Id > 0 || c.CategoryId > 0)
            .GroupBy(c => c.ResolvedId)
            .Select(g => g.First())
            .ToList();
        // Built from the de-duplicated list, so each choice value is a unique ResolvedId.
        CategoryChoices = Categories.Select(c => new MenuChoice(c.ResolvedId, c.Name)).ToList();
        // Addons and Drinks hold non-deleted menus whose category Attr is "addon" or "drinks",
        // compared case-insensitively.
        Addons = Pick(menus, Categories, "addon");
        Drinks = Pick(menus, Categories, "drinks");
        // Resolved against the de-duplicated Categories, so the result is a value that
        // CategoryChoices contains, or 0 when the list is empty.
        _categoryId = ResolveCategoryId(item, selectedCategoryId, Categories);
        if (item is not null)
        {
            // Backing fields are assigned directly rather than through the properties, because the
            // Name and Price setters call SaveCommand, which is only created below.
            _name = item.ResolvedName;
            // Price is shown with two decimals, for example 5 becomes "5.00". Sst drops trailing
            // zeros, so 6 becomes "6" and 6.5 becomes "6.5".
            _price = item.ResolvedPrice.ToString("0.00");
            _sst = item.Sst.ToString("0.##");
            _placeId = item.PlaceId;
            _description = item.Description;
            _barcode = item.ItemNumber;
            _visibleOnline = item.VisibleOnlineMenu;
            _visiblePos = item.VisiblePosMenu;
            _individual = item.Individual;
            _reduce = item.Reduce;
            _selections = item.Selections;
            _flavors = item.Flavors;
            _options = item.Options;
            _maxAddons = item.MaxAddons;
            _reduceItems = item.ReduceItems;
        }
        // The command checks CanSave only when RaiseCanExecuteChanged is called, which the Name
        // and Price setters do.
        SaveCommand = new RelayCommand(SaveAsync, () => CanSave);
        // Passing false tells the listener that the dialog closed without saving.
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false), null);
    }

    public IReadOnlyList<Category> Categories { get; }
    public IReadOnlyList<MenuChoice> CategoryChoices { get; }
    public IReadOnlyList<AddonPickItem> Addons { get; }
    public IReadOnlyList<AddonPickItem> Drinks { get; }
    /// <summary>
    /// The numbers are the PlaceId values that get posted as p_place_id.
    /// </summary>
    public IReadOnlyList<MenuChoice> Places { get; } =
    [
        new(0, "None"), new(3, "Kitchen1"), new(4, "Bar"), new(5, "Kitchen2"), new(6, "Rice")
    ];
    public IReadOnlyList<MenuChoice> YesNo { get; } = [new(1, "Yes"), new(0, "No")];
    /// <summary>
    /// Only value 2 reveals the ReduceItems field, through ShowReduceItems.
    /// </summary>
    public IReadOnlyList<MenuChoice> ReduceChoices { get; } =
    [
        new(0, "No use"), new(1, "Auto stock type 2"), new(2, "Auto stock type 3")
    ];
    public string Title => _item is null ? "ADD MENU" : "EDIT MENU";
    public RelayCommand SaveCommand { get; }
    public RelayCommand CloseCommand { get; }
    public event Action<bool>? RequestClose;

    // Field edits are all consumed by the save POST.
    public string Name { get => _name; set { if (SetProperty(ref _name, value, nameof(Name))) SaveCommand.RaiseCanExecuteChanged(); } }
    /// <summary>
    /// Price notifies SaveCommand because CanSave parses it. Sst does not, since CanSave never
    /// reads it.
    /// </summary>
    public string Price { get => _price; set => SetDecimalText(ref _price, value, nameof(Price), affectsSave: true); }
    public string Sst { get => _sst; set => SetDecimalText(ref _sst, value, nameof(Sst), affectsSave: false); }
    public int CategoryId { get => _categoryId; set => SetProperty(ref _categoryId, value, nameof(CategoryId)); }
    public int PlaceId { get => _placeId; set => SetProperty(ref _placeId, value, nameof(PlaceId)); }
    public string Description { get => _description; set => SetProperty(ref _description, value, nameof(Description)); }
    public string Barcode { get => _barcode; set => SetProperty(ref _barcode, value, nameof(Barcode)); }
    public int VisibleOnline { get => _visibleOnline; set => SetProperty(ref _visibleOnline, value, nameof(VisibleOnline)); }
    public int VisiblePos { get => _visiblePos; set => SetProperty(ref _visiblePos, value, nameof(VisiblePos)); }
    public int Individual { get => _individual; set => SetProperty(ref _individual, value, nameof(Individual)); }
    public int Reduce
    {
        get => _reduce;
        // ShowReduceItems is computed from Reduce, so it needs its own notification whenever
        // Reduce changes.
        set { if (SetProperty(ref _reduce, value, nameof(Reduce))) RaisePropertyChanged(nameof(ShowReduceItems)); }
    }
    public bool ShowReduceItems => Reduce == 2;
    public string Selections { get => _selections; set => SetProperty(ref _selections, value, nameof(Selections)); }
    public string Flavors { get => _flavors; set => SetProperty(ref _flavors, value, nameof(Flavors)); }
    public string Options { get => _options; set => SetProperty(ref _options, value, nameof(Options)); }
    public int MaxAddons { get => _maxAddons; set => SetProperty(ref _maxAddons, value, nameof(MaxAddons)); }
    public string ReduceItems { get => _reduceItems; set => SetProperty(ref _reduceItems, value, nameof(ReduceItems)); }
    public string Status { get => _status; private set => SetProperty(ref _status, value, nameof(Status)); }
    /// <summary>
    /// Price must parse as a double. Input that DigitsAndDot reduces to "" or "." fails to parse,
    /// so saving is disabled.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(Name)
        && double.TryParse(Price, out _);

    /// <summary>
    /// Stores the input stripped to digits plus at most one dot. When the stored value does not change
    /// but the input was altered, the property is still raised so the view shows the normalised text.
    /// </summary>
    private void SetDecimalText(ref string field, string value, string propertyName, bool affectsSave)
    {
        var normalised = DigitsAndDot(value);
        // SetProperty returns false when the normalised text equals the stored value, and in that
        // case it sends no notification.
        if (!SetProperty(ref field, normalised, propertyName))
        {
            // Stored value unchanged but the raw input differs (e.g. "5.," → "5.");
            // still notify so the view refreshes its text binding.
            if (!string.Equals(normalised, value, StringComparison.Ordinal))
            {
                RaisePropertyChanged(propertyName);
            }
            return;
        }

        // Save availability is only re-checked when the stored text actually changed.
        if (affectsSave)
        {
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Keeps digits and only the first dot. For example, "1a2.3.4" becomes "12.34", and because a
    /// minus sign is dropped, negative values cannot be entered. The buffer is sized to the input
    /// because the output is never longer.
    /// </summary>
    private static string DigitsAndDot(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var buffer = new char[value.Length];
        var length = 0;
        var seenDot = false;
        foreach (var ch in value)
        {
            if (ch is >= '0' and <= '9')
            {
                buffer[length++] = ch;
            }
            else if (ch == '.' && !seenDot)
            {
                seenDot = true;
                buffer[length++] = ch;
            }
        }

        return new string(buffer, 0, length);
    }

    /// <summary>
    /// Editing item's category, then the selected tab category, then the first loaded category.
    /// </summary>
    public static int ResolveCategoryId(MenuItem? item, int selectedCategoryId, IReadOnlyList<Category> categories)
    {
        // The edited item's category is tried first. For a new item it counts as 0 and is skipped,
        // so the selected tab's category is used.
        foreach (var candidate in new[] { item?.CategoryId ?? 0, selectedCategoryId })
        {
            if (candidate <= 0)
            {
                continue;
            }

            // A candidate may match any of the three id fields, but ResolvedId is returned so the
            // value lines up with CategoryChoices.
            var match = categories.FirstOrDefault(c =>
                c.ResolvedId == candidate || c.Id == candidate || c.CategoryId == candidate);
            if (match is not null)
            {
                return match.ResolvedId;
            }
        }

        // Falls back to the first category, or to 0 when no categories are loaded.
        return categories.FirstOrDefault()?.ResolvedId ?? 0;
    }

    private static List<AddonPickItem> Pick(IReadOnlyList<MenuItem> menus, IReadOnlyList<Category> categories, string attr)
    {
        // Only the categories' ResolvedId values are collected, and each menu's CategoryId is
        // compared against them.
        var ids = categories.Where(category => string.Equals(category.Attr, attr, StringComparison.OrdinalIgnoreCase))
            .Select(category => category.ResolvedId).ToHashSet();
        return menus.Where(menu => menu.Deleted == 0 && ids.Contains(menu.CategoryId))
            .Select(menu => new AddonPickItem(menu.ResolvedId, menu.ResolvedName)).ToList();
    }

    private async Task SaveAsync()
    {
        // Guards direct calls, because CanExecute is not checked when SaveAsync runs.
        if (!CanSave)
        {
            return;
        }

        // If CategoryId matches no loaded category, p_category is posted as an empty string.
        var category = Categories.FirstOrDefault(c => c.ResolvedId == CategoryId);
        // The time-limit fields are always sent empty. A blank Sst is posted as "0".
        var vars = new Dictionary<string, string>
        {
            ["p_item_id"] = (_item?.ResolvedId ?? 0).ToString(),
            ["p_branch_sn"] = _branchSn.ToString(),
            ["p_name"] = Name.Trim(),
            ["p_unit_price"] = Price.Trim(),
            ["p_options"] = Options,
            ["p_selections"] = Selections,
            ["p_flavors"] = Flavors,
            ["p_category"] = category?.Name ?? "",
            ["p_category_id"] = CategoryId.ToString(),
            ["p_place_id"] = PlaceId.ToString(),
            ["p_description"] = Description,
            ["p_item_number"] = Barcode,
            ["p_individual"] = Individual.ToString(),
            ["p_visible_online_menu"] = VisibleOnline.ToString(),
            ["p_visible_pos_menu"] = VisiblePos.ToString(),
            ["p_time_limit_start_hour"] = "",
            ["p_time_limit_start_min"] = "",
            ["p_time_limit_hour"] = "",
            ["p_time_limit_min"] = "",
            ["p_maxAddons"] = MaxAddons.ToString(),
            ["p_reduce"] = Reduce.ToString(),
            ["p_reduceItems"] = ReduceItems,
            ["p_sst"] = string.IsNullOrWhiteSpace(Sst) ? "0" : Sst.Trim()
        };
        var response = await _api.PostFormAsync("/Items/add", vars, _token);
        // Status shows "Success", the server's error text, or "Update Failed" when no error text
        // is given.
        Status = response.Status ? "Success" : response.Error ?? "Update Failed";
        if (response.Status)
        {
            // Copying the values into the shared instance lets anything that holds this MenuItem
            // see the edits. Both UnitPrice and Price are updated, and only when Price parses.
            if (_item is not null)
            {
                _item.Name = Name.Trim();
                _item.ItemName = _item.Name;
                if (double.TryParse(Price, out var price)) { _item.UnitPrice = price; _item.Price = price; }
                _item.CategoryId = CategoryId;
                _item.PlaceId = PlaceId;
                _item.Description = Description;
                _item.ItemNumber = Barcode;
                _item.VisibleOnlineMenu = VisibleOnline;
                _item.VisiblePosMenu = VisiblePos;
                _item.Individual = Individual;
                _item.Reduce = Reduce;
                _item.ReduceItems = ReduceItems;
                _item.Selections = Selections;
                _item.Flavors = Flavors;
                _item.Options = Options;
                _item.MaxAddons = MaxAddons;
                // Only a Sst value that parses replaces the item's stored value; otherwise the
                // item keeps its previous Sst.
                if (double.TryParse(Sst, out var sst))
                {
                    _item.Sst = sst;
                }
            }
            // The dialog closes only on success. On failure it stays open and shows Status.
            RequestClose?.Invoke(true);
        }
    }
}
