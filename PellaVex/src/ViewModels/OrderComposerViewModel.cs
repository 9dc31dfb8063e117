/*
 * Builds the add-order dialog state for one menu item and turns the user's choices into order
 * lines. The constructor parses the item's comma- and semicolon-separated option, selection,
 * flavor and addon strings into observable row collections. It then picks one of two modes: a
 * per-option counter mode, or a single line with quantity, option, selections, flavors and addons.
 * Option, selection and flavor commands change row state and raise CanSubmit. BuildItems checks
 * CanSubmit before asking the order service to create lines, and PreviewTotal and StateKey read
 * that same state.
 */
using System.Collections.ObjectModel;
using System.Linq;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class OrderComposerViewModel : ViewModelBase
{
    private readonly MenuItem _menu;
    private readonly OrderService _orders;
    private readonly Branch _branch;
    private readonly Dictionary<int, MenuItem> _menuById;
    private bool _memoEditing;
    private bool _itemTakeout;
    private string _selectedOption = "";
    private int _qty = 1;
    private string _memo = "";
    private string _memoDraft = "";

    public OrderComposerViewModel(
        MenuItem menu,
        IReadOnlyList<MenuItem> menus,
        IReadOnlyList<Category> categories,
        Branch branch,
        SystemOption options,
        OrderService orders,
        bool takeout,
        bool allowItemTakeout = false,
        string? refName = null)
    {
        _menu = menu;
        _orders = orders;
        _branch = branch;
        // Grouping first keeps only the first menu for a repeated ResolvedId, so ToDictionary
        // cannot fail on duplicate ids.
        _menuById = menus.GroupBy(m => m.ResolvedId).ToDictionary(g => g.Key, g => g.First());

        Takeout = takeout;
        AllowItemTakeout = allowItemTakeout;
        Title = "ADD ORDER";
        RefName = refName?.Trim() ?? "";
        ItemName = menu.ResolvedName;
        ItemDesc = string.IsNullOrWhiteSpace(menu.Description) ? "" : menu.Description.Trim();
        ShowIndividual = menu.Individual == 1;
        PriceText = Money.FormatRm((decimal)menu.ResolvedPrice);

        var cat = categories.FirstOrDefault(c => c.ResolvedId == menu.CategoryId);
        // An item that carries flavors never shows the global addon list, even when its category
        // would need addons.
        var needAddon = options.MenuWithAddon && OrderService.CategoryNeedsAddons(cat);
        if (!string.IsNullOrWhiteSpace(menu.Flavors))
            needAddon = false;

        // Counter mode applies only to an individual item whose sole extra is its options list.
        // Each option then gets its own count, and BuildItems emits one line per counted unit.
        IsOptionsQtyMode = menu.Individual == 1
            && !string.IsNullOrWhiteSpace(menu.Options)
            && string.IsNullOrWhiteSpace(menu.Flavors)
            && string.IsNullOrWhiteSpace(menu.Selections)
            && string.IsNullOrWhiteSpace(menu.Addons)
            && !needAddon;

        if (!string.IsNullOrWhiteSpace(menu.Options))
        {
            foreach (var opt in menu.Options.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
            {
                Options.Add(opt);
                OptionRows.Add(new OptionQtyRow { Name = opt, Count = 0 });
            }

            // Outside counter mode one option must be active, so the first parsed option is
            // preselected.
            if (!IsOptionsQtyMode && Options.Count > 0)
                SelectedOption = Options[0];
        }

        if (!string.IsNullOrWhiteSpace(menu.Selections))
            ParseSelections(menu.Selections);

        if (!string.IsNullOrWhiteSpace(menu.Flavors))
        {
            ParseFlavors(menu.Flavors);
            RefreshFlavorCanToggle();
        }

        if (!string.IsNullOrWhiteSpace(menu.Addons))
        {
            foreach (var id in menu.Addons.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Ids that do not parse or that match no menu are skipped without error.
                if (int.TryParse(id.Trim(), out var addonId) && _menuById.TryGetValue(addonId, out var addonMenu))
                    PrivateAddons.Add(new AddonRowVm { Item = addonMenu });
            }
        }

        if (needAddon)
        {
            // Every in-stock menu whose category counts as an addon category becomes a global
            // addon row.
            foreach (var m in menus.Where(m =>
                         OrderService.CategoryIsAddon(categories.FirstOrDefault(c => c.ResolvedId == m.CategoryId))
                         && m.OutOfStock != 1))
            {
                GlobalAddons.Add(new AddonRowVm { Item = m });
            }
        }

        // LimitCount is the sum of the default counts in the selections string; for example
        // "A,2,5;B,1,6" gives 3.
        LimitCount = GetLimitCount(menu.Selections);

        SelectOptionCommand = new RelayCommand<string>(name =>
        {
            if (!string.IsNullOrWhiteSpace(name))
                SelectedOption = name;
        });

        // Individual items hide the main quantity, and this command leaves Qty unchanged for them.
        PlusQtyCommand = new RelayCommand(() => { if (!ShowIndividual) Qty++; });
        // Stops at 1; the Qty setter clamps as well.
        MinusQtyCommand = new RelayCommand(() => { if (Qty > 1) Qty--; });

        EditMemoCommand = new RelayCommand(BeginMemoEdit);
        ApplyMemoCommand = new RelayCommand(ApplyMemo);
        // Cancel leaves Memo as it was; the draft is overwritten from Memo on the next edit.
        CancelMemoCommand = new RelayCommand(() => IsMemoEditing = false);
        ClearMemoDraftCommand = new RelayCommand(() => MemoDraft = "");

        PlusOptionCommand = new RelayCommand<OptionQtyRow>(row =>
        {
            if (row != null)
            {
                row.Count++;
                RaiseCanSubmit();
            }
        });
        MinusOptionCommand = new RelayCommand<OptionQtyRow>(row =>
        {
            if (row != null && row.Count > 0)
            {
                row.Count--;
                RaiseCanSubmit();
            }
        });

        PlusSelectionCommand = new RelayCommand<SelectionRow>(OnPlusSelection);
        MinusSelectionCommand = new RelayCommand<SelectionRow>(row =>
        {
            if (row != null && row.Count > 0)
            {
                row.Count--;
                RaiseCanSubmit();
            }
        });

        ToggleFlavorCommand = new RelayCommand<FlavorRow>(OnToggleFlavor);

        // Addon counts play no part in CanSubmit, so these commands do not raise it.
        PlusAddonCommand = new RelayCommand<AddonRowVm>(row =>
        {
            if (row != null) row.Count++;
        });
        MinusAddonCommand = new RelayCommand<AddonRowVm>(row =>
        {
            if (row != null && row.Count > 0) row.Count--;
        });
    }

    public string Title { get; }
    public string RefName { get; }
    public bool HasRefName => !string.IsNullOrWhiteSpace(RefName);
    public string HeaderDash => HasRefName ? " - " : "";
    public string ItemName { get; }
    public string ItemDesc { get; }
    public bool HasItemDesc => !string.IsNullOrWhiteSpace(ItemDesc);
    public bool ShowIndividual { get; }
    public string PriceText { get; }
    public bool Takeout { get; }
    public bool AllowItemTakeout { get; }
    public bool ItemTakeout
    {
        get => _itemTakeout;
        set => SetProperty(ref _itemTakeout, value);
    }
    public bool IsOptionsQtyMode { get; }
    public int LimitCount { get; }

    public ObservableCollection<string> Options { get; } = new();
    public ObservableCollection<OptionQtyRow> OptionRows { get; } = new();
    public ObservableCollection<SelectionRow> SelectionRows { get; } = new();
    public ObservableCollection<SelectionGroupVm> SelectionGroups { get; } = new();
    public ObservableCollection<FlavorRow> Flavors { get; } = new();
    public ObservableCollection<AddonRowVm> PrivateAddons { get; } = new();
    public ObservableCollection<AddonRowVm> GlobalAddons { get; } = new();

    public bool HasOptions => Options.Count > 0 && !IsOptionsQtyMode;
    public bool HasOptionQty => IsOptionsQtyMode;
    public bool HasSelections => SelectionRows.Count > 0;
    /// <summary>
    /// Flavors are hidden when MaxAddons is 0 or less, and CanSubmit then ignores them.
    /// </summary>
    public bool HasFlavors => Flavors.Count > 0 && _menu.MaxAddons > 0;
    public string FlavorLimitText => $"({Flavors.Count(f => f.IsChecked)} / {_menu.MaxAddons}) Available";
    public bool HasPrivateAddons => PrivateAddons.Count > 0;
    public bool HasGlobalAddons => GlobalAddons.Count > 0;
    public bool HasSidePanel => HasPrivateAddons || HasGlobalAddons || HasFlavors;
    public bool ShowMainQty => !ShowIndividual;

    public string SelectedOption
    {
        get => _selectedOption;
        set
        {
            if (SetProperty(ref _selectedOption, value))
                RaisePropertyChanged(nameof(SelectedOption));
        }
    }

    public int Qty
    {
        get => _qty;
        // Values below 1 are stored as 1, so 0 or -3 both become 1.
        set => SetProperty(ref _qty, value < 1 ? 1 : value);
    }

    public string Memo
    {
        get => _memo;
        set
        {
            if (SetProperty(ref _memo, value))
                RaisePropertyChanged(nameof(HasMemo));
        }
    }

    public bool HasMemo => !string.IsNullOrEmpty(_memo);

    public bool IsMemoEditing
    {
        get => _memoEditing;
        private set => SetProperty(ref _memoEditing, value);
    }

    public string MemoDraft
    {
        get => _memoDraft;
        set => SetProperty(ref _memoDraft, value);
    }

    public bool CanSubmit
    {
        get
        {
            // Counter mode is valid once any option has a count above zero, and the other checks
            // are skipped.
            if (IsOptionsQtyMode)
                return OptionRows.Any(r => r.Count > 0);

            // The selection total must equal LimitCount exactly. With LimitCount 3, totals of 2
            // and 4 fail and 3 passes; with LimitCount 0, any selected unit fails.
            var sel = SelectionRows.Sum(x => x.Count);
            if (sel > LimitCount)
                return false;
            if (LimitCount > 0 && sel < LimitCount)
                return false;

            // When flavors are shown, at least one must be checked.
            if (Flavors.Count > 0 && _menu.MaxAddons > 0 && Flavors.Count(f => f.IsChecked) <= 0)
                return false;

            return true;
        }
    }

    public RelayCommand<string> SelectOptionCommand { get; }
    public RelayCommand PlusQtyCommand { get; }
    public RelayCommand MinusQtyCommand { get; }
    public RelayCommand EditMemoCommand { get; }
    public RelayCommand ApplyMemoCommand { get; }
    public RelayCommand CancelMemoCommand { get; }
    public RelayCommand ClearMemoDraftCommand { get; }
    public RelayCommand<OptionQtyRow> PlusOptionCommand { get; }
    public RelayCommand<OptionQtyRow> MinusOptionCommand { get; }
    public RelayCommand<SelectionRow> PlusSelectionCommand { get; }
    public RelayCommand<SelectionRow> MinusSelectionCommand { get; }
    public RelayCommand<FlavorRow> ToggleFlavorCommand { get; }
    public RelayCommand<AddonRowVm> PlusAddonCommand { get; }
    public RelayCommand<AddonRowVm> MinusAddonCommand { get; }

    private void BeginMemoEdit()
    {
        MemoDraft = _memo;
        IsMemoEditing = true;
    }

    private void ApplyMemo()
    {
        Memo = _memoDraft ?? "";
        IsMemoEditing = false;
    }

    public IReadOnlyList<PosOrderItem>? BuildItems()
    {
        if (!CanSubmit)
            return null;

        if (IsOptionsQtyMode)
        {
            var items = new List<PosOrderItem>();
            foreach (var row in OptionRows)
            {
                // With counts Hot 2 and Cold 1 this loop makes three lines of quantity 1, each
                // carrying the same memo and takeaway mark.
                for (var i = 0; i < row.Count; i++)
                {
                    var item = _orders.CreateOrderItem(_menu, _branch, 1, Takeout);
                    item.Option = row.Name;
                    item.Memo = Memo;
                    ApplyItemTakeaway(item);
                    items.Add(item);
                }
            }

            return items.Count > 0 ? items : null;
        }

        var primary = _orders.CreateOrderItem(_menu, _branch, Qty, Takeout);
        primary.Option = SelectedOption;
        primary.Memo = Memo;

        if (SelectionRows.Count > 0)
        {
            // Only name, count and item id are written back; the group and editable fields read by
            // ParseSelections are not.
            primary.Selections = string.Join(';',
                SelectionRows.Select(s => $"{s.Name},{s.Count},{s.ItemId}"));
        }

        if (Flavors.Count > 0)
        {
            // Each flavor is written as name, a 1 or 0 checked flag and its stock value.
            primary.Flavors = string.Join(';',
                Flavors.Select(f => $"{f.Name},{(f.IsChecked ? 1 : 0)},{f.Stock}"));
        }

        // Private addons become child items of the primary line, while global addons below become
        // separate top-level lines using the order's Takeout flag.
        foreach (var addon in PrivateAddons.Where(a => a.Count > 0))
            primary.Addons.Add(_orders.CreateAddonItem(addon.Item, _branch, addon.Count));

        // The takeaway mark goes on the primary line only, not on the global addon lines.
        ApplyItemTakeaway(primary);

        var result = new List<PosOrderItem> { primary };
        foreach (var addon in GlobalAddons.Where(a => a.Count > 0))
            result.Add(_orders.CreateOrderItem(addon.Item, _branch, addon.Count, Takeout));

        return result;
    }

    private void ApplyItemTakeaway(PosOrderItem item)
    {
        // The mark needs both the dialog allowing per-item takeaway and the user switching it on.
        if (!AllowItemTakeout || !ItemTakeout)
            return;

        item.Name = TakeawayMark.Apply(item.Name);
    }

    public bool IsOptionSelected(string name) => SelectedOption == name;

    /// <summary>
    /// Pipe-joined snapshot of every user-editable value, with each row list comma-joined in
    /// collection order. Two calls return equal strings when nothing the user can change has
    /// changed.
    /// </summary>
    public string StateKey() =>
        string.Join('|', SelectedOption, Qty, Memo, ItemTakeout,
            string.Join(',', OptionRows.Select(r => r.Count)),
            string.Join(',', SelectionRows.Select(r => r.Count)),
            string.Join(',', Flavors.Select(f => f.IsChecked ? 1 : 0)),
            string.Join(',', PrivateAddons.Select(a => a.Count)),
            string.Join(',', GlobalAddons.Select(a => a.Count)));

    public decimal? PreviewTotal()
    {
        // Builds fresh lines through the order service on every call. It returns null whenever
        // CanSubmit is false.
        var items = BuildItems();
        return items?.Sum(ReceiptLineViewModel.GetPriceWithPrivateAddons);
    }

    private void OnPlusSelection(SelectionRow row)
    {
        if (row == null)
            return;

        // The group limit is the sum of that group's default counts. When that sum is 0,
        // LimitCount is used, with a minimum of 1. For example, defaults 1 and 0 in group "Drink"
        // give a limit of 1, so a second plus is refused. Rows without a group share the
        // empty-string group.
        var group = SelectionGroups.FirstOrDefault(g => g.Name == row.Group);
        var groupTotal = SelectionRows.Where(x => x.Group == row.Group).Sum(x => x.Count);
        var limit = group != null && group.Limit > 0 ? group.Limit : Math.Max(1, LimitCount);
        if (groupTotal >= limit)
            return;

        row.Count++;
        RaiseCanSubmit();
    }

    private void OnToggleFlavor(FlavorRow row)
    {
        if (row == null || !row.CanSelect)
            return;

        if (row.IsChecked)
        {
            row.IsChecked = false;
        }
        else
        {
            var checkedCount = Flavors.Count(f => f.IsChecked);
            // At the MaxAddons cap, the first other checked flavor in list order is unchecked to
            // make room. With a cap of 2, A and C checked, and D toggled, A is cleared. A cap of 0
            // means no limit.
            if (_menu.MaxAddons > 0 && checkedCount >= _menu.MaxAddons)
            {
                var first = Flavors.FirstOrDefault(f => f.IsChecked && !ReferenceEquals(f, row));
                if (first != null)
                    first.IsChecked = false;
            }

            row.IsChecked = true;
        }

        RefreshFlavorCanToggle();
        RaisePropertyChanged(nameof(FlavorLimitText));
        RaiseCanSubmit();
    }

    private void RefreshFlavorCanToggle()
    {
        // Only flavors with stock exactly 1 can be toggled.
        foreach (var f in Flavors)
            f.CanToggle = f.Stock == 1;
    }

    private void RaiseCanSubmit() => RaisePropertyChanged(nameof(CanSubmit));

    private void ParseSelections(string selections)
    {
        var groupTotals = new Dictionary<string, int>();
        foreach (var part in selections.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Entry fields are name, count, item id, editable flag and group. Missing or
            // unparseable fields default to count 0, id 0, editable 1 and the empty group. Split
            // always returns at least one element, so f[0] exists.
            var f = part.Split(',');
            var name = f[0];
            var itemId = f.Length > 2 && int.TryParse(f[2], out var id) ? id : 0;
            var group = f.Length > 4 ? f[4] : "";
            var count = f.Length > 1 && int.TryParse(f[1], out var cnt) ? cnt : 0;
            var editable = f.Length > 3 && int.TryParse(f[3], out var ed) ? ed : 1;

            SelectionRows.Add(new SelectionRow { Name = name, ItemId = itemId, Group = group, Editable = editable, Count = count });
            // Default counts summed per group become that group's limit in SelectionGroups.
            groupTotals[group] = groupTotals.GetValueOrDefault(group) + count;
        }

        foreach (var (name, limit) in groupTotals)
            SelectionGroups.Add(new SelectionGroupVm { Name = name, Limit = limit });
    }

    private void ParseFlavors(string flavors)
    {
        foreach (var part in flavors.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(',');
            var stock = f.Length > 2 && int.TryParse(f[2], out var st) ? st : 0;
            // A flavor starts checked only if its flag is above 0 and its stock is 1.
            var selected = f.Length > 1 && int.TryParse(f[1], out var sel) && sel > 0 && stock == 1;
            Flavors.Add(new FlavorRow { Name = f[0], Stock = stock, IsChecked = selected });
        }
    }

    private static int GetLimitCount(string selections)
    {
        // A blank string gives 0, which makes CanSubmit require no selections.
        if (string.IsNullOrWhiteSpace(selections))
            return 0;

        var total = 0;
        foreach (var part in selections.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(',');
            if (f.Length > 1 && int.TryParse(f[1], out var count))
                total += count;
        }

        return total;
    }
}
