/*
 * Lets staff add, edit and delete menu categories, one market group at a time. The constructor
 * keeps the caller's category list as its source, builds the market tabs from it (a blank market
 * counts as R) and fills VisibleRows for the first tab. Switching Tab rebuilds those rows. A save
 * or an add posts the whole category as JSON in a p_category form field to /Category/add, and a
 * delete calls DELETE /Category. On success the source list and rows are updated; on failure the
 * server's error is shown.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>Category CRUD grouped by market tabs.</summary>
public sealed class ManageCategoryViewModel : ViewModelBase
{
    private readonly RestApiService _api;
    private readonly string _token;
    /// <summary>
    /// This is the caller's list itself, so adds and deletes here change it in place.
    /// </summary>
    private readonly List<Category> _source;
    /// <summary>
    /// Set once from HasChannel on the loaded categories. When no category has a channel, the
    /// channel is neither written to the category nor sent.
    /// </summary>
    private readonly bool _supportsChannel;
    private string _tab = "";
    private string _newName = "";
    private string _newPriority = "";
    private string _newAttr = "";
    private int _newVisibleOnline = 1;
    private int _newVisiblePos = 1;
    /// <summary>
    /// New categories default to channel R and to being shown on both the QR and POS menus (1).
    /// </summary>
    private string _newChannel = "R";

    public ObservableCollection<string> Groups { get; } = new();
    public ObservableCollection<ManageCategoryRow> VisibleRows { get; } = new();
    /// <summary>
    /// The empty first entry stands for no attribute.
    /// </summary>
    public IReadOnlyList<string> AttrValues { get; } =
        ["", "needsAddons", "addon", "drinks"];

    public IReadOnlyList<MenuChoice> QrChoices { get; } =
    [
        new(1, "SHOW QR"),
        new(0, "HIDE QR"),
    ];

    public IReadOnlyList<MenuChoice> PosChoices { get; } =
    [
        new(1, "SHOW POS"),
        new(0, "HIDE POS"),
    ];

    public IReadOnlyList<ChannelChoice> ChannelChoices { get; } =
    [
        new("R", "Regular"),
        new("G", "Grab"),
        new("F", "Foodpanda"),
    ];

    public ManageCategoryViewModel(
        List<Category> categories,
        RestApiService api,
        string token)
    {
        _api = api;
        _token = token;
        _source = categories;
        _supportsChannel = categories.Any(c => c.HasChannel);

        // Distinct uses the default case-sensitive comparison, so markets that differ only in case
        // become separate tabs.
        foreach (var group in categories
                     .Select(c => string.IsNullOrWhiteSpace(c.Market) ? "R" : c.Market)
                     .Distinct())
            Groups.Add(group);
        // An empty category list still gets an R tab, so a tab is always selected at start.
        if (Groups.Count == 0)
            Groups.Add("R");
        _tab = Groups[0];

        SaveRowCommand = new RelayCommand<ManageCategoryRow>(row => SaveAsync(row, false));
        DeleteRowCommand = new RelayCommand<ManageCategoryRow>(row => DeleteAsync(row));
        // Add is enabled only while CanAdd holds; the NewName and NewPriority setters ask the
        // command to re-check it.
        AddCommand = new RelayCommand(() => SaveAsync(null, true), () => CanAdd);
        SelectGroupCommand = new RelayCommand<string>(SelectGroup);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false));

        Refresh();
    }

    public bool SupportsChannel => _supportsChannel;
    public RelayCommand<ManageCategoryRow> SaveRowCommand { get; }
    public RelayCommand<ManageCategoryRow> DeleteRowCommand { get; }
    public RelayCommand AddCommand { get; }
    public RelayCommand<string> SelectGroupCommand { get; }
    public RelayCommand CloseCommand { get; }
    public event Action<bool>? RequestClose;

    public string Tab
    {
        get => _tab;
        set
        {
            // A null tab is stored as an empty string, which matches no category because blank
            // markets map to R.
            if (SetProperty(ref _tab, value ?? ""))
                Refresh();
        }
    }

    public string NewName
    {
        get => _newName;
        set
        {
            if (SetProperty(ref _newName, value))
                AddCommand.RaiseCanExecuteChanged();
        }
    }

    public string NewPriority
    {
        get => _newPriority;
        set
        {
            if (SetProperty(ref _newPriority, value))
                AddCommand.RaiseCanExecuteChanged();
        }
    }

    public string NewAttr
    {
        get => _newAttr;
        set => SetProperty(ref _newAttr, value ?? "");
    }

    public int NewVisibleOnline
    {
        get => _newVisibleOnline;
        set => SetProperty(ref _newVisibleOnline, value);
    }

    public int NewVisiblePos
    {
        get => _newVisiblePos;
        set => SetProperty(ref _newVisiblePos, value);
    }

    public string NewChannel
    {
        get => _newChannel;
        // Every value is normalised on the way in, so NewChannel only ever holds R, G or F.
        set => SetProperty(ref _newChannel, NormalizeChannel(value));
    }

    public static string NormalizeChannel(string? channel)
    {
        // The code is trimmed and upper-cased first: " g " becomes G, while null, empty or unknown
        // codes such as X fall back to R.
        var normalized = (channel ?? "").Trim().ToUpperInvariant();
        return normalized is "G" or "F" ? normalized : "R";
    }

    /// <summary>
    /// Priority must parse as an int in the current culture, such as 10 or -3; 1.5 or an empty box
    /// keeps Add disabled.
    /// </summary>
    public bool CanAdd =>
        !string.IsNullOrWhiteSpace(NewName) && int.TryParse(NewPriority, out _);

    /// <summary>
    /// Any language code other than ko or cn gets the English text.
    /// </summary>
    public static string DeleteConfirmText(string lang) =>
        lang switch
        {
            "ko" => "카테고리를 삭제하시겠습니까? 삭제시 모든 메뉴는 사용할 없습니다.",
            "cn" => "您确定要删除该类别吗？删除后，所有菜单均不可用",
            _ => "Are you sure you want to delete the category? When deleted, all menus are unavailable.",
        };

    private void SelectGroup(string? group)
    {
        // A blank group id is ignored and the current tab stays.
        if (!string.IsNullOrWhiteSpace(group))
            Tab = group;
    }

    private void Refresh()
    {
        VisibleRows.Clear();
        // Rows are rebuilt as new wrappers from the source, so unsaved edits in the old rows are
        // discarded.
        foreach (var category in _source.Where(c =>
                     (string.IsNullOrWhiteSpace(c.Market) ? "R" : c.Market) == Tab))
            VisibleRows.Add(new ManageCategoryRow(category));
    }

    private async Task SaveAsync(ManageCategoryRow? row, bool isNew)
    {
        Category category;
        if (isNew)
        {
            // CanAdd is checked again here because the int.Parse below relies on it.
            if (!CanAdd) return;
            // Duplicate names are rejected only within the current tab, comparing the trimmed new
            // name case-insensitively; the same name under another market is allowed.
            if (_source.Any(c =>
                    c.Name.Equals(NewName.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(c.Market) ? "R" : c.Market)
                    .Equals(Tab, StringComparison.OrdinalIgnoreCase)))
            {
                AlertDialog.Show("Category Name Already Exists!!", "Error");
                return;
            }

            category = new Category
            {
                Name = NewName.Trim(),
                Priority = int.Parse(NewPriority),
                Attr = NewAttr ?? "",
                Market = Tab,
                VisibleOnlineMenu = NewVisibleOnline,
                VisiblePosMenu = NewVisiblePos,
            };
            if (_supportsChannel)
                category.Channel = NewChannel;
        }
        else
        {
            if (row is null) return;
            // Edits are written into the shared Category object before the request, so they stay
            // in memory even if the server rejects them.
            category = row.Category;
            category.Name = row.Name;
            // A priority that does not parse keeps the old value instead of failing.
            if (int.TryParse(row.PriorityText, out var pri))
                category.Priority = pri;
            category.Attr = row.Attr ?? "";
            category.VisibleOnlineMenu = row.VisibleOnline;
            category.VisiblePosMenu = row.VisiblePos;
            if (_supportsChannel)
                category.Channel = row.Channel;
        }

        // Creates and updates share this payload and endpoint, and differ only in the category_id
        // taken from ResolvedId.
        var payload = new Dictionary<string, object?>
        {
            ["category_id"] = category.ResolvedId,
            ["name"] = category.Name,
            ["attr"] = category.Attr,
            ["market"] = category.Market,
            ["priority"] = category.Priority,
            ["visible_online_menu"] = category.VisibleOnlineMenu,
            ["visible_pos_menu"] = category.VisiblePosMenu,
        };
        if (_supportsChannel)
            payload["channel"] = NormalizeChannel(category.Channel);

        // The payload is sent as JSON text inside a single form field, not as a JSON body.
        var form = new Dictionary<string, string>
        {
            ["p_category"] = JsonSerializer.Serialize(payload, JsonOptions.Default)
        };

        var res = await _api.PostFormAsync("/Category/add", form, _token).ConfigureAwait(true);
        if (!res.Status)
        {
            AlertDialog.Show(res.Error ?? "Update Failed", "MANAGE CATEGORY");
            return;
        }

        if (isNew)
        {
            // A new category keeps the id from the response, so a later edit or delete reaches it.
            if (res.Response.ValueKind == JsonValueKind.Object)
                category.CategoryId = JsonSerializer.Deserialize<Category>(res.Response.GetRawText(), JsonOptions.Default)!.ResolvedId;
            // The category joins the source only after the server accepts it. Name, priority and
            // attribute are cleared, while the visibility and channel choices carry over to the
            // next add.
            _source.Add(category);
            NewName = "";
            NewPriority = "";
            NewAttr = "";
            Refresh();
        }

        AlertDialog.Show("Success", "MANAGE CATEGORY");
    }

    private async Task DeleteAsync(ManageCategoryRow? row)
    {
        if (row is null) return;
        if (!ConfirmDialog.Ask(
                DeleteConfirmText(UiText.LoadSavedLang()),
                "MANAGE CATEGORY",
                "Yes",
                "No"))
            return;

        var id = row.Category.ResolvedId.ToString();
        // p_sn carries the category id as text.
        var res = await _api.DeleteJsonAsync(
            "/Category",
            new Dictionary<string, string> { ["p_sn"] = id },
            _token).ConfigureAwait(true);
        if (!res.Status)
        {
            AlertDialog.Show(res.Error ?? "Update Failed", "MANAGE CATEGORY");
            return;
        }

        // The wrapped Category leaves the source only after the server confirms the delete, and
        // the rows are rebuilt without it.
        _source.Remove(row.Category);
        Refresh();
        AlertDialog.Show("Success", "MANAGE CATEGORY");
    }
}

public sealed class MenuChoice
{
    public MenuChoice(int id, string name)
    {
        Id = id;
        Name = name;
    }

    public int Id { get; }
    public string Name { get; }
}
