/*
 * Shows menu items in an editable grid that can be filtered by category chip, out-of-stock flag
 * and name search, and sends each row's edits, deletions and image uploads to the REST API. Load
 * builds AllRows once from the non-deleted items, and Refresh rebuilds VisibleRows from AllRows
 * through FilterRows; Refresh does nothing before Load has run. Grid edits stay on each
 * ManageMenuRow until ApplyRow copies them into the row's MenuItem, which happens before a save
 * and before the edit dialog opens. Local rows and status change only after the API reports
 * success, and after a dialog returns the rows and chips are reread from the shared item and
 * category objects.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.ViewModels;
using PellaVex.Views;
using Microsoft.Win32;

namespace PellaVex.ViewModels;

public sealed class ManageMenuViewModel : ViewModelBase
{
    private readonly RestApiService _api;
    private readonly string _token;
    private readonly int _branchSn;
    private readonly IReadOnlyList<MenuItem> _items;
    private readonly List<Category> _categories;
    private bool _noStockOnly;
    private bool _loaded;
    /// <summary>
    /// -1 means no category filter, which is the "All" chip; FilterRows filters by category only
    /// when the id is 0 or more.
    /// </summary>
    private int _categoryId = -1;
    /// <summary>
    /// Stays true until Load has filled AllRows.
    /// </summary>
    private bool _isLoading = true;
    private string _search = "";
    private string _status = "";

    public List<ManageMenuRow> AllRows { get; } = [];
    public ObservableCollection<ManageMenuCategoryChip> Categories { get; } = [];
    public ObservableCollection<ManageMenuRow> VisibleRows { get; } = [];

    /// <summary>
    /// Places and Places2 hold the same five ids, but Places2 lists 0 first.
    /// </summary>
    public IReadOnlyList<MenuChoice> Places { get; } =
    [
        new MenuChoice(3, "Kitchen1"), new MenuChoice(4, "Bar"), new MenuChoice(0, "None"),
        new MenuChoice(5, "Kitchen2"), new MenuChoice(6, "Rice")
    ];
    public IReadOnlyList<MenuChoice> Places2 { get; } =
    [
        new MenuChoice(0, "None"), new MenuChoice(3, "Kitchen1"), new MenuChoice(4, "Bar"),
        new MenuChoice(5, "Kitchen2"), new MenuChoice(6, "Rice")
    ];
    /// <summary>
    /// Values match ManageMenuRow.Stock, where 1 is in stock; ApplyRow turns this into the inverse
    /// OutOfStock flag.
    /// </summary>
    public IReadOnlyList<MenuChoice> Stocks { get; } =
    [
        new MenuChoice(1, "Stock"), new MenuChoice(0, "Out Stock")
    ];

    public ManageMenuViewModel(IReadOnlyList<MenuItem> items, IReadOnlyList<Category> categories,
        RestApiService api, string token, int branchSn)
    {
        _api = api;
        _token = token;
        _branchSn = branchSn;
        _items = items;
        _categories = categories.ToList();
        // The "All" chip starts selected, matching the -1 default of _categoryId.
        Categories.Add(new ManageMenuCategoryChip(-1, "All", "R") { IsSelected = true });
        // Chips follow category priority as converted by MenuPriority.ToInt; categories with equal
        // priority keep their list order.
        foreach (var category in _categories.OrderBy(c => MenuPriority.ToInt(c.Priority)))
            Categories.Add(new ManageMenuCategoryChip(category.ResolvedId, category.Name, category.Market));

        FilterCommand = new RelayCommand<ManageMenuCategoryChip>(SelectCategory);
        // The returned task is discarded, so the command returns at once and the command never
        // observes an exception thrown inside the task.
        SaveRowCommand = new RelayCommand<ManageMenuRow>(row => _ = SaveAsync(row));
        DeleteRowCommand = new RelayCommand<ManageMenuRow>(row => _ = DeleteAsync(row));
        UploadImageCommand = new RelayCommand<ManageMenuRow>(row => _ = UploadImageAsync(row));
        EditRowCommand = new RelayCommand<ManageMenuRow>(OpenEdit);
        AddMenuCommand = new RelayCommand(OpenAdd);
        EditCategoryCommand = new RelayCommand(OpenCategories);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }

    public void Load()
    {
        // Stops a second Load from adding every row again.
        if (_loaded) return;
        _loaded = true;
        foreach (var item in _items)
        {
            if (item.Deleted == 0) AllRows.Add(new ManageMenuRow(item));
        }
        Refresh();
        IsLoading = false;
    }

    public RelayCommand<ManageMenuCategoryChip> FilterCommand { get; }
    public RelayCommand<ManageMenuRow> SaveRowCommand { get; }
    public RelayCommand<ManageMenuRow> DeleteRowCommand { get; }
    public RelayCommand<ManageMenuRow> UploadImageCommand { get; }
    public RelayCommand<ManageMenuRow> EditRowCommand { get; }
    public RelayCommand AddMenuCommand { get; }
    public RelayCommand EditCategoryCommand { get; }
    public RelayCommand CloseCommand { get; }
    public event Action<bool>? RequestClose;

    public int CategoryId { get => _categoryId; private set => SetProperty(ref _categoryId, value); }
    public bool NoStockOnly
    {
        get => _noStockOnly;
        set
        {
            // Refresh runs only when the value actually changes, and ShowAllStock is announced too
            // because it is the inverse.
            if (SetProperty(ref _noStockOnly, value)) { RaisePropertyChanged(nameof(ShowAllStock)); Refresh(); }
        }
    }
    /// <summary>
    /// Setting this to false does nothing, so the two flags behave like a radio pair.
    /// </summary>
    public bool ShowAllStock { get => !_noStockOnly; set { if (value) NoStockOnly = false; } }
    public string Search { get => _search; set { if (SetProperty(ref _search, value ?? "")) Refresh(); } }
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    /// <summary>
    /// Lazily yields rows that pass all three tests together. For example, category 2, noStockOnly
    /// true and search " rice " give the keyword "rice" and keep rows in category 2 with Stock 0
    /// whose Name contains "rice", ignoring case.
    /// </summary>
    public static IEnumerable<ManageMenuRow> FilterRows(IEnumerable<ManageMenuRow> rows,
        int categoryId, bool noStockOnly, string search)
    {
        var keyword = (search ?? "").Trim();
        foreach (var row in rows)
        {
            if (categoryId >= 0 && row.Item.CategoryId != categoryId) continue;
            if (noStockOnly && row.Stock != 0) continue;
            if (keyword.Length > 0 && !row.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) continue;
            yield return row;
        }
    }

    private void SelectCategory(ManageMenuCategoryChip? chip)
    {
        // A null chip resets the filter to "All" (-1).
        CategoryId = chip?.Id ?? -1;
        foreach (var item in Categories) item.IsSelected = item.Id == CategoryId;
        Refresh();
    }

    private void Refresh()
    {
        if (!_loaded) return;
        VisibleRows.Clear();
        // Visible rows alternate IsEven for shading: the first is false, the second true, and so
        // on.
        var even = false;
        foreach (var row in FilterRows(AllRows, CategoryId, NoStockOnly, Search))
        {
            row.IsEven = even;
            even = !even;
            VisibleRows.Add(row);
        }
    }

    private void ApplyRow(ManageMenuRow row)
    {
        row.Item.Name = row.Name;
        row.Item.ItemName = row.Name;
        // Parsing uses the current culture; if PriceText does not parse, both stored prices stay
        // as they were.
        if (double.TryParse(row.PriceText, out var price))
        {
            row.Item.UnitPrice = price;
            row.Item.Price = price;
        }
        // Stock 1 gives OutOfStock 0, and any other Stock value gives 1.
        row.Item.OutOfStock = row.Stock == 1 ? 0 : 1;
        row.Item.PlaceId = row.PlaceId;
        row.Item.PlaceId2 = row.PlaceId2;
        row.Item.Priority = row.Priority;
        row.Item.Best = row.IsBest ? 1 : 0;
        row.Item.BestMenu = row.Item.Best;
    }

    private async Task SaveAsync(ManageMenuRow? row)
    {
        if (row is null) return;
        ApplyRow(row);
        // The extra print place is stored locally before the PUT and is not rolled back if the PUT
        // fails.
        ExtraPrintPlaceStore.Set(row.ItemId, row.PlaceId2);
        var response = await _api.PutJsonAsync("/Items/",
            new() { ["p_item"] = MenuItemPayload.ToJson(row.Item) }, _token);
        Status = response.Status ? "Success" : response.Error ?? "Update Failed";
        if (!response.Status) AlertDialog.Show(Status, "MANAGE MENU");
    }

    private async Task DeleteAsync(ManageMenuRow? row)
    {
        if (row is null) return;
        // The prompt language comes from the saved language setting.
        if (!ConfirmDialog.Ask(DeleteConfirmText(UiText.LoadSavedLang()), "MANAGE MENU", "Yes", "No")) return;
        var response = await _api.DeleteJsonAsync("/Items/",
            new() { ["p_item_id"] = row.ItemId.ToString() }, _token);
        if (!response.Status) { Status = response.Error ?? "Update Failed"; AlertDialog.Show(Status, "MANAGE MENU"); return; }
        // Local removal happens only after the API confirms the delete.
        row.Item.Deleted = 1;
        AllRows.Remove(row);
        Refresh();
        Status = "Deleted";
    }

    private async Task UploadImageAsync(ManageMenuRow? row)
    {
        if (row is null) return;
        var dialog = new OpenFileDialog { Filter = "Image|*.png;*.jpg;*.jpeg", Title = "MANAGE MENU" };
        if (dialog.ShowDialog() != true) return;
        // Every extension other than .png, including .jpeg, is sent as image/jpg.
        var ext = Path.GetExtension(dialog.FileName).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "png" : "jpg";
        // The file stream stays open until the method returns, which is after the upload
        // completes.
        await using var stream = File.OpenRead(dialog.FileName);
        using var content = new MultipartFormDataContent();
        using var image = new StreamContent(stream);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/" + ext);
        content.Add(image, "image", Path.GetFileName(dialog.FileName));
        content.Add(new StringContent(row.ItemId.ToString()), "item_sn");
        var response = await _api.UploadAsync("/Items/upload", content, _token);
        if (!response.Status)
        {
            Status = response.Error ?? "Update Failed";
            AlertDialog.Show(Status, "MANAGE MENU");
            return;
        }
        // A successful response with no file name is still treated as a failure.
        var filename = MenuImageUrl.FirstFileName(response.Response);
        if (string.IsNullOrWhiteSpace(filename))
        {
            Status = "Update Failed";
            AlertDialog.Show(Status, "MANAGE MENU");
            return;
        }
        row.SetImage(filename);
        Status = "Success";
    }

    public static string DeleteConfirmText(string lang) => lang switch
    {
        "ko" => "아이템을 삭제하시겠습니까?",
        "cn" => "你确定要删除项目吗",
        _ => "Are you sure you delete item?"
    };

    private void OpenAdd()
    {
        // Passes null where OpenEdit passes the row's item, together with every row's item, the
        // categories and the current category filter.
        var model = new AddMenuViewModel(null, AllRows.Select(row => row.Item).ToList(), _categories,
            _api, _token, _branchSn, CategoryId);
        DialogChrome.Show(new AddMenuWindow(model));
    }

    private void OpenEdit(ManageMenuRow? row)
    {
        if (row is null) return;
        // Copies unsaved grid edits into the item first, so the dialog starts from what the user
        // sees.
        ApplyRow(row);
        var model = new AddMenuViewModel(row.Item, AllRows.Select(item => item.Item).ToList(), _categories,
            _api, _token, _branchSn, CategoryId);
        DialogChrome.Show(new AddMenuWindow(model));
        // After the dialog returns, the row fields are reread from the shared MenuItem so that
        // changes made in the dialog appear in the grid; Refresh then reapplies the filters in
        // case the category or stock changed.
        row.Name = row.Item.ResolvedName;
        row.PriceText = row.Item.ResolvedPrice.ToString("0.00");
        row.PlaceId = row.Item.PlaceId;
        row.PlaceId2 = row.Item.PlaceId2;
        row.Priority = row.Item.Priority;
        row.Stock = row.Item.OutOfStock == 1 ? 0 : 1;
        row.IsBest = row.Item.ResolvedBest == 1;
        Refresh();
    }

    private void OpenCategories()
    {
        var model = new ManageCategoryViewModel(_categories, _api, _token);
        DialogChrome.Show(new ManageCategoryWindow(model));
        // The chips are rebuilt from _categories, which is the same list handed to
        // ManageCategoryViewModel, and the current selection is kept.
        Categories.Clear();
        Categories.Add(new ManageMenuCategoryChip(-1, "All", "R") { IsSelected = CategoryId < 0 });
        foreach (var category in _categories.OrderBy(c => MenuPriority.ToInt(c.Priority)))
            Categories.Add(new ManageMenuCategoryChip(category.ResolvedId, category.Name, category.Market)
            {
                IsSelected = category.ResolvedId == CategoryId
            });
    }
}
