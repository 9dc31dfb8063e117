/*
 * Holds view models for menu display and for the small editors of an item's selection, flavor and
 * option lists. MenuCardViewModel wraps a MenuItem for display and works out its price text, image
 * URL and stock flag when it is built. MenuSelectionViewModel, MenuFlavorViewModel and
 * MenuOptionViewModel each parse a stored string into editable rows, let rows be added and
 * removed, and rebuild the string through Result. Selection and flavor rows get a callback that
 * fires when their Name changes, so the owner can update HasRows, IsEmpty and CanSave.
 */
using System.Collections.ObjectModel;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

public sealed class MenuCardViewModel : ViewModelBase
{
    private string _name;

    public MenuCardViewModel(MenuItem item)
    {
        Item = item;
        Id = item.ResolvedId;
        // The name is chosen for UiText.CurrentLang when the card is built; ApplyLanguage picks it
        // again after a language switch.
        _name = MenuNames.Display(item, UiText.CurrentLang);
        Price = item.ResolvedPrice;
        // Fixed when the card is built, for example 12.5 becomes "RM 12.50".
        PriceText = $"RM {item.ResolvedPrice:0.00}";
        // ImageUrl is empty when PicFilename is blank, and HasImage follows from it.
        ImageUrl = string.IsNullOrWhiteSpace(item.PicFilename) ? "" : "https://res.menu-host.example/upload/menu/" + item.PicFilename;
        HasImage = !string.IsNullOrWhiteSpace(ImageUrl);
        CategoryId = item.CategoryId;
        // Only an OutOfStock value of exactly 1 marks the card as out of stock.
        IsOutOfStock = item.OutOfStock == 1;
    }

    public MenuItem Item { get; }
    public int Id { get; }
    public string Name => _name;

    /// <summary>Re-picks the display name for the active language.</summary>
    public void ApplyLanguage()
    {
        var name = MenuNames.Display(Item, UiText.CurrentLang);
        // Skips the notification when the name for the new language is the same.
        if (_name == name) return;
        _name = name;
        RaisePropertyChanged(nameof(Name));
    }

    public double Price { get; }
    public string PriceText { get; }
    public string ImageUrl { get; }
    public bool HasImage { get; }
    public int CategoryId { get; }
    public bool IsOutOfStock { get; }
    /// <summary>
    /// Set by whoever creates the card; it defaults to false.
    /// </summary>
    public bool NeedsDetails { get; init; }
}

public sealed class SelectionEditRow : ViewModelBase
{
    private string _name;
    private int _count;
    private int _itemId;
    private int _changeable;
    private string _group;
    /// <summary>
    /// Called only when Name changes, not when Count, ItemId, Changeable or Group change.
    /// </summary>
    private readonly Action? _changed;

    public SelectionEditRow(string name, int count, int itemId, int changeable, string group, Action? changed = null)
    {
        _name = name;
        _count = count;
        _itemId = itemId;
        // Any nonzero value is stored as 1.
        _changeable = changeable == 0 ? 0 : 1;
        _group = group ?? "";
        _changed = changed;
    }

    public string Name { get => _name; set { if (SetProperty(ref _name, value)) _changed?.Invoke(); } }
    public int Count { get => _count; set => SetProperty(ref _count, value); }
    public int ItemId { get => _itemId; set => SetProperty(ref _itemId, value); }
    public int Changeable { get => _changeable; set => SetProperty(ref _changeable, value); }
    public string Group { get => _group; set => SetProperty(ref _group, value); }
}

public sealed class FlavorEditRow : ViewModelBase
{
    private string _name;
    private int _stock;
    private readonly Action? _changed;

    public FlavorEditRow(string name, int stock, string image, Action? changed = null)
    {
        _name = name;
        // Any nonzero stock is stored as 1, so a row is either in stock or out of stock.
        _stock = stock == 0 ? 0 : 1;
        // A blank image falls back to "0.jpg".
        Image = string.IsNullOrWhiteSpace(image) ? "0.jpg" : image;
        _changed = changed;
    }

    public string Name { get => _name; set { if (SetProperty(ref _name, value)) _changed?.Invoke(); } }
    public int Stock { get => _stock; set => SetProperty(ref _stock, value); }
    public string Image { get; }
}

public sealed class OptionEditRow : ViewModelBase
{
    private string _name;

    public OptionEditRow(string name)
    {
        _name = name;
    }

    public string Name { get => _name; set => SetProperty(ref _name, value); }
}

public sealed class AddonPickItem
{
    public AddonPickItem(int id, string name)
    {
        Id = id;
        Name = name;
    }

    public int Id { get; }
    public string Name { get; }
}

public sealed class MenuSelectionViewModel : ViewModelBase
{
    public MenuSelectionViewModel(string selections, IReadOnlyList<AddonPickItem> addons,
        IReadOnlyList<AddonPickItem> drinks)
    {
        Addons = addons;
        Drinks = drinks;
        YesNo = new[] { new MenuChoice(1, "Yes"), new MenuChoice(0, "No") };
        // Each parsed row is rebuilt through Attach so that editing its Name calls RaiseCanSave.
        foreach (var parsed in SelectionFormat.Parse(selections))
            Rows.Add(Attach(parsed));
        // The editor always starts with at least one row.
        if (Rows.Count == 0) Add();
        AddCommand = new RelayCommand(Add);
        DeleteCommand = new RelayCommand<SelectionEditRow>(row =>
        {
            if (row is null) return;
            Rows.Remove(row);
            RaiseCanSave();
        });
    }

    public ObservableCollection<SelectionEditRow> Rows { get; } = [];
    public IReadOnlyList<AddonPickItem> Addons { get; }
    public IReadOnlyList<AddonPickItem> Drinks { get; }
    public IReadOnlyList<MenuChoice> YesNo { get; }

    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>
    /// True when every row has a non-blank name, and also true when there are no rows at all.
    /// </summary>
    public bool CanSave => Rows.All(row => !string.IsNullOrWhiteSpace(row.Name));
    public string Result => SelectionFormat.Serialize(Rows);
    public RelayCommand AddCommand { get; }
    public RelayCommand<SelectionEditRow> DeleteCommand { get; }

    public void ApplyPick(SelectionEditRow row, AddonPickItem item)
    {
        // Spaces are stripped from the picked name through SelectionFormat.StripSpaces.
        row.Name = SelectionFormat.StripSpaces(item.Name);
        row.ItemId = item.Id;
        RaiseCanSave();
    }

    private void Add()
    {
        // A new row has a blank name, so CanSave stays false until the row is filled in or
        // deleted.
        Rows.Add(new SelectionEditRow("", 0, 0, 1, "", RaiseCanSave));
        RaisePropertyChanged(nameof(HasRows));
        RaisePropertyChanged(nameof(IsEmpty));
        RaiseCanSave();
    }

    private SelectionEditRow Attach(SelectionEditRow row) =>
        new(row.Name, row.Count, row.ItemId, row.Changeable, row.Group, RaiseCanSave);

    private void RaiseCanSave()
    {
        RaisePropertyChanged(nameof(HasRows));
        RaisePropertyChanged(nameof(IsEmpty));
        RaisePropertyChanged(nameof(CanSave));
    }
}

public sealed class MenuFlavorViewModel : ViewModelBase
{
    private string _maxAddonsText;

    public MenuFlavorViewModel(string flavors, int maxAddons)
    {
        _maxAddonsText = maxAddons.ToString();
        StockChoices = new[] { new MenuChoice(1, "Stock"), new MenuChoice(0, "Out Stock") };
        if (!string.IsNullOrWhiteSpace(flavors))
        {
            // Entries are separated by ';' and fields by ','; field 0 is the name, field 2 the
            // stock and field 3 the image, and field 1 is ignored. For example,
            // "Mango,0,0,m.jpg;Lime" gives Mango out of stock with m.jpg and Lime in stock with
            // 0.jpg.
            foreach (var raw in flavors.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = raw.Split(',');
                var image = parts.Length > 3 && !string.IsNullOrWhiteSpace(parts[3]) ? parts[3] : "0.jpg";
                // A missing or non-numeric stock defaults to 1.
                var stock = parts.Length > 2 && int.TryParse(parts[2], out var value) ? value : 1;
                Rows.Add(new FlavorEditRow(parts[0], stock, image, RaiseCanSave));
            }
        }
        if (Rows.Count == 0) Add();
        AddCommand = new RelayCommand(Add);
        DeleteCommand = new RelayCommand<FlavorEditRow>(row =>
        {
            if (row is null) return;
            Rows.Remove(row);
            RaiseCanSave();
        });
    }

    public ObservableCollection<FlavorEditRow> Rows { get; } = [];
    public IReadOnlyList<MenuChoice> StockChoices { get; }
    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;

    public string MaxAddonsText
    {
        get => _maxAddonsText;
        set { if (SetProperty(ref _maxAddonsText, value)) RaiseCanSave(); }
    }

    /// <summary>
    /// Yields 0 unless the text is a positive integer: "3" gives 3, while "-2" and "abc" give 0.
    /// </summary>
    public int MaxAddons => int.TryParse(MaxAddonsText, out var value) && value > 0 ? value : 0;
    /// <summary>
    /// Unlike the selection editor, this needs only one named row, plus a positive MaxAddons.
    /// </summary>
    public bool CanSave => MaxAddons > 0 && Rows.Any(row => !string.IsNullOrWhiteSpace(row.Name));

    public RelayCommand AddCommand { get; }
    public RelayCommand<FlavorEditRow> DeleteCommand { get; }

    public string Result
    {
        get
        {
            var values = new List<string>();
            foreach (var row in Rows)
            {
                // Rows with blank names are dropped, and field 1 is always written as 0, so
                // "Mango" with stock 0 and m.jpg becomes "Mango,0,0,m.jpg".
                var name = row.Name.Trim();
                if (name.Length == 0) continue;
                values.Add($"{name},0,{row.Stock},{row.Image}");
            }
            return string.Join(';', values);
        }
    }

    private void Add()
    {
        Rows.Add(new FlavorEditRow("", 1, "0.jpg", RaiseCanSave));
        RaiseCanSave();
    }

    private void RaiseCanSave()
    {
        RaisePropertyChanged(nameof(HasRows));
        RaisePropertyChanged(nameof(IsEmpty));
        RaisePropertyChanged(nameof(CanSave));
        // MaxAddons is announced here so that edits to MaxAddonsText update anything bound to it.
        RaisePropertyChanged(nameof(MaxAddons));
    }
}

public sealed class AddonPickModel
{
    public AddonPickModel(IReadOnlyList<AddonPickItem> addons, IReadOnlyList<AddonPickItem> drinks)
    {
        Addons = addons;
        Drinks = drinks;
    }

    public IReadOnlyList<AddonPickItem> Addons { get; }
    public IReadOnlyList<AddonPickItem> Drinks { get; }
    public bool HasAddons => Addons.Count > 0;
    public bool HasDrinks => Drinks.Count > 0;
    public bool IsEmpty => !HasAddons && !HasDrinks;
}

public sealed class MenuOptionViewModel : ViewModelBase
{
    public MenuOptionViewModel(string options)
    {
        if (!string.IsNullOrWhiteSpace(options))
        {
            // Empty entries are kept as blank rows, and Result drops them again: "a,,b" gives
            // three rows and the Result "a,b".
            foreach (var value in options.Split(','))
                Rows.Add(new OptionEditRow(value));
        }
        AddCommand = new RelayCommand(() =>
        {
            Rows.Add(new OptionEditRow(""));
            // Option rows have no change callback, and this editor has no CanSave, so only the
            // count flags are raised.
            RaisePropertyChanged(nameof(HasRows));
            RaisePropertyChanged(nameof(IsEmpty));
        });
        DeleteCommand = new RelayCommand<OptionEditRow>(row =>
        {
            if (row is null) return;
            Rows.Remove(row);
            RaisePropertyChanged(nameof(HasRows));
            RaisePropertyChanged(nameof(IsEmpty));
        });
    }

    public ObservableCollection<OptionEditRow> Rows { get; } = [];
    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;
    public RelayCommand AddCommand { get; }
    public RelayCommand<OptionEditRow> DeleteCommand { get; }
    public string Result => string.Join(',', Rows.Select(row => row.Name.Trim()).Where(name => name.Length > 0));
}
