/*
 * Code-behind for a full-screen ordering screen. It lays out a grid of menu cards sized to the
 * available width, and swaps the right-hand order panel for an item-details panel backed by an
 * OrderComposerViewModel. Clicking a card calls the main view model's SelectMenuInline, and
 * ShowDetails wraps the composer's rows in adapters and subscribes to its changes. The step,
 * option and flavor handlers run composer commands and then refresh the counts and total.
 * OnDetailsAdd submits the item only if the table and tab are unchanged, and CloseDetails
 * unsubscribes and restores the order list. A short input guard after opening swallows presses,
 * and other handlers drive the channel picker, category scrolling, totals layout and pay buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class FullOrderView : UserControl
{
    /// <summary>
    /// Card sizing constants used by ColumnsFor: each column needs its minimum width plus one gap.
    /// </summary>
    public const double MenuCardMinWidth = 136, MenuCardGap = 8;
    public double TextCardHeight        => TextCardMinHeight;
    public const double TextCardMinHeight = 104;

    /// <summary>
    /// Default of 4 columns applies until UpdateMenuItemWidth first measures the menu area.
    /// </summary>
    public static readonly DependencyProperty MenuColumnsProperty =
        DependencyProperty.Register(nameof(MenuColumns), typeof(int), typeof(FullOrderView),
            new PropertyMetadata(4));

    /// <summary>
    /// Non-null exactly while the details panel is open; IsDetailsOpen and the step handlers rely
    /// on that.
    /// </summary>
    public static readonly DependencyProperty ComposerProperty =
        DependencyProperty.Register(nameof(Composer), typeof(OrderComposerViewModel), typeof(FullOrderView));
    /// <summary>
    /// Set to the open menu's ResolvedId, and 0 when details are closed.
    /// </summary>
    public static readonly DependencyProperty ActiveMenuIdProperty =
        DependencyProperty.Register(nameof(ActiveMenuId), typeof(int), typeof(FullOrderView),
            new PropertyMetadata(0));

    /// <summary>
    /// Stays at 150 until a non-zero viewport width is measured.
    /// </summary>
    public static readonly DependencyProperty MenuItemWidthProperty =
        DependencyProperty.Register(nameof(MenuItemWidth), typeof(double), typeof(FullOrderView),
            new PropertyMetadata(150.0));

    public static readonly DependencyProperty ChipColumnsProperty =
        DependencyProperty.Register(nameof(ChipColumns), typeof(int), typeof(FullOrderView),
            new PropertyMetadata(3));

    public double MenuItemWidth { get => (double)GetValue(MenuItemWidthProperty); private set => SetValue(MenuItemWidthProperty, value); }
    public int ChipColumns { get => (int)GetValue(ChipColumnsProperty); private set => SetValue(ChipColumnsProperty, value); }

    /// <summary>
    /// Copied from the menu's MaxAddons and only shown as the flavor count denominator.
    /// </summary>
    int _flavorMax;
    /// <summary>
    /// Table and tab captured when details open, compared again in OnDetailsAdd.
    /// </summary>
    int _detailsTableId;
    int _detailsTab;
    DateTime _inputGuardUntil;
    /// <summary>
    /// Composer StateKey snapshot taken at open; IsDetailsDirty compares against it.
    /// </summary>
    string _detailsStartKey = "";
    readonly List<SelectionGroupAdapter> _groups = new();
    string _detailsMenuName = "";

    /// <summary>
    /// Win32 double-click interval in milliseconds, used to size the input guard.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    static extern int GetDoubleClickTime();

    /// <summary>
    /// Each chip takes about 116 px with the +6 absorbing one missing gap. For example, 400 gives
    /// 406/116 = 3.5, floored to 3; 200 gives 1, raised to the minimum 2; 500 gives 4. Zero or
    /// negative width gives 3.
    /// </summary>
    public static int ChipColumnsFor(double width) =>
        width <= 0 ? 3 : Math.Clamp((int)Math.Floor((width + 6) / 116), 2, 4);
    /// <summary>
    /// Uses the details viewport width less 32; while that viewport is zero the result is negative,
    /// so ChipColumnsFor returns 3.
    /// </summary>
    void UpdateChipColumns() => ChipColumns = ChipColumnsFor(DetailsScroll.ViewportWidth - 32);
    public FullOrderView()
    {
        InitializeComponent();
        DetailsScroll.SizeChanged += (_, _) => UpdateChipColumns();
    }

    /// <summary>
    /// Records the failed URL with MenuImageSource, then walks up the visual tree to the nearest
    /// SquareViewport and collapses it. If no such ancestor exists, nothing is hidden.
    /// </summary>
    void OnMenuImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Image img || img.DataContext is not MenuCardViewModel card) return;
        PellaVex.Helpers.MenuImageSource.MarkFailed(card.ImageUrl);
        System.Windows.DependencyObject? p = img;
        while (p != null && p is not PellaVex.Helpers.SquareViewport) p = System.Windows.Media.VisualTreeHelper.GetParent(p);
        if (p is System.Windows.UIElement ue) ue.Visibility = System.Windows.Visibility.Collapsed;
    }

    public event EventHandler? BackRequested;
    public event EventHandler? ManagementRequested;

    void OnChannelButton(object sender, RoutedEventArgs e) =>
        ChannelMenu.Visibility = ChannelMenu.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    void OnChannelPicked(object sender, RoutedEventArgs e) => ChannelMenu.Visibility = Visibility.Collapsed;
    internal void OpenChannelMenu() => ChannelMenu.Visibility = Visibility.Visible;

    // Ignores presses for one double-click time after the view is opened.
    public void GuardInputAfterOpen() =>
        _inputGuardUntil = DateTime.UtcNow.AddMilliseconds(Math.Clamp(GetDoubleClickTime(), 200, 900));
    bool InInputGuard => DateTime.UtcNow < _inputGuardUntil;

    /// <summary>
    /// Touch presses are only swallowed during the guard; closing the channel picker is handled by
    /// the mouse handler.
    /// </summary>
    void OnRootPreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (InInputGuard) e.Handled = true;
    }

    void OnRootPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (InInputGuard)
        {
            e.Handled = true;
            return;
        }
        // A press outside the open channel picker closes it.
        if (ChannelMenu.Visibility != Visibility.Visible || e.OriginalSource is not DependencyObject source) return;
        // Presses on the picker itself or on its toggle button keep it open; the button's own
        // Click toggles it.
        if (IsWithin(source, ChannelMenu) || IsWithin(source, ChannelButton)) return;
        ChannelMenu.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns true when source is target or one of its ancestors. Visual and Visual3D nodes climb
    /// the visual tree; other nodes, such as text elements, climb the logical tree because they
    /// have no visual parent.
    /// </summary>
    static bool IsWithin(DependencyObject? source, DependencyObject target)
    {
        while (source != null)
        {
            if (source == target) return true;
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    public int MenuColumns
    {
        get => (int)GetValue(MenuColumnsProperty);
        set => SetValue(MenuColumnsProperty, value);
    }

    public OrderComposerViewModel? Composer
    {
        get => (OrderComposerViewModel?)GetValue(ComposerProperty);
        private set => SetValue(ComposerProperty, value);
    }
    public int ActiveMenuId
    {
        get => (int)GetValue(ActiveMenuIdProperty);
        private set => SetValue(ActiveMenuIdProperty, value);
    }
    public bool IsDetailsOpen => Composer != null;
    /// <summary>
    /// Dirty means the composer's state key differs from the one captured when details opened; a
    /// closed panel is never dirty.
    /// </summary>
    public bool IsDetailsDirty => Composer is { } c && c.StateKey() != _detailsStartKey;

    // 4 columns while the menu width is unknown; otherwise as many as fit, between 2 and 8.
    public static int ColumnsFor(double menuWidth) =>
        menuWidth <= 0 ? 4 : Math.Clamp((int)Math.Floor((menuWidth + MenuCardGap) / (MenuCardMinWidth + MenuCardGap)), 2, 8);

    /// <summary>Swaps only the right order panel to the item-details panel (UserControl, not a window).</summary>
    internal void ShowDetails(OrderComposerViewModel composer, Models.MenuItem menu)
    {
        // The previous composer must be unsubscribed before Composer is replaced, or its changes
        // would keep updating this panel's total.
        DetachComposer();
        Composer = composer;
        ActiveMenuId = menu.ResolvedId;
        _detailsMenuName = menu.ResolvedName;
        _flavorMax = menu.MaxAddons;
        // Snapshot taken before any edits, so an untouched selection is not dirty.
        _detailsStartKey = composer.StateKey();
        _detailsTableId = (DataContext as IFullScreenOrderHost)?.SelectedTableId ?? 0;
        _detailsTab = (DataContext as MainPosViewModel)?.SelectedTab ?? 0;
        _groups.Clear();
        // Rows are grouped by their Group name. The limit is taken from the SelectionGroups entry
        // of the same name, or 0 when none matches, which turns off the short warning.
        foreach (var group in composer.SelectionRows.GroupBy(r => r.Group))
        {
            int limit = composer.SelectionGroups.FirstOrDefault(g => g.Name == group.Key)?.Limit ?? 0;
            _groups.Add(new SelectionGroupAdapter(group.Key, limit, group.Select(r => new StepRowAdapter(r)).ToList()));
        }
        // Headers appear only when there are several groups or a named one; a single unnamed group
        // is shown without a header.
        bool any = _groups.Count > 1 || _groups.Any(g => g.HasOwnName);
        foreach (var el in _groups) el.ShowHeader = any;
        // Binds a copy, so the _groups.Clear in CloseDetails or the next ShowDetails does not
        // empty the list still on screen.
        SelectionGroupList.ItemsSource = _groups.ToList();
        OptionQtyList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<StepRowAdapter>(composer.OptionRows.Select(r => new StepRowAdapter(r)));
        PrivateAddonList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<StepRowAdapter>(composer.PrivateAddons.Select(r => new StepRowAdapter(r)));
        GlobalAddonList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<StepRowAdapter>(composer.GlobalAddons.Select(r => new StepRowAdapter(r)));
        composer.PropertyChanged += OnComposerChanged;
        OrderListPanel.Visibility = Visibility.Collapsed;
        DetailsPanel.Visibility = Visibility.Visible;
        DetailsScroll.ScrollToTop();
        // Chip columns and the total are computed now, because no size or property change may
        // follow the swap.
        UpdateChipColumns();
        UpdateItemTotal();
    }

    /// <summary>Restores the right panel to the bound order view.</summary>
    public void CloseDetails()
    {
        // Unsubscribes before clearing Composer; after Composer is null DetachComposer can no
        // longer reach the old instance.
        DetachComposer();
        Composer = null;
        ActiveMenuId = 0;
        _detailsStartKey = "";
        _groups.Clear();
        SelectionGroupList.ItemsSource = null;
        OptionQtyList.ItemsSource = null;
        PrivateAddonList.ItemsSource = null;
        GlobalAddonList.ItemsSource = null;
        DetailsPanel.Visibility = Visibility.Collapsed;
        OrderListPanel.Visibility = Visibility.Visible;
    }

    /// <summary>Cancel / System Back guard: drops an unadded selection after an explicit confirmation.</summary>
    public bool ConfirmCloseDetails()
    {
        // Returns true when the panel may be treated as closed. False means the user chose KEEP
        // and the details stay open.
        if (!IsDetailsOpen) return true;
        // A clean selection closes without a dialog; only dirty state asks first.
        if (IsDetailsDirty && !PellaVex.Helpers.ConfirmDialog.Ask(
                "Discard the selection for \"" + _detailsMenuName + "\"?\nIt has not been added to the order.",
                "NOT ADDED", "DISCARD", "KEEP"))
            return false;
        CloseDetails();
        return true;
    }

    void DetachComposer()
    {
        if (Composer != null) Composer.PropertyChanged -= OnComposerChanged;
    }

    void OnComposerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateItemTotal();

    void UpdateCounts()
    {
        // Refreshes each group's header, then the three summary counters, marking a counter with
        // the warning brush when its rule is not met.
        if (Composer is not { } c) return;
        foreach (var g in _groups) g.Refresh();
        int setPicked = c.SelectionRows.Sum(r => r.Count);
        // The set-menu counter warns whenever a positive limit is not matched exactly, both under
        // and over: 2 / 3 warns, 3 / 3 does not.
        ShowCount(SetMenuCount, $"{setPicked} / {c.LimitCount}", c.LimitCount > 0 && setPicked != c.LimitCount);
        int flavors = c.Flavors.Count(f => f.IsChecked);
        // Warns only when no flavor is checked, regardless of _flavorMax.
        ShowCount(FlavorCount, $"{flavors} / {_flavorMax}", flavors <= 0);
        int opt = c.OptionRows.Sum(r => r.Count);
        ShowCount(OptionQtyCount, opt > 0 ? opt + " selected" : "Choose at least 1", opt <= 0);
    }

    void ShowCount(TextBlock target, string text, bool warn)
    {
        target.Text = text;
        target.Foreground = (Brush)FindResource(warn ? "Fs.Warn" : "Fs.Muted");
    }

    /// <summary>
    /// Counts are refreshed even when Composer is null; UpdateCounts returns early in that case.
    /// </summary>
    void UpdateItemTotal()
    {
        UpdateCounts();
        if (Composer == null)
        {
            ItemTotalText.Text = "";
            return;
        }
        decimal? total;
        // Any exception from PreviewTotal shows a dash instead of a price.
        try { total = Composer.PreviewTotal(); }
        catch { total = null; }
        ItemTotalText.Text = total is { } t ? Money.FormatRm(t) : "—";
    }

    void OnMenuCardClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainPosViewModel { } vm) return;
        if (sender is not FrameworkElement { DataContext: MenuCardViewModel card }) return;
        // Clicks are ignored while an order operation is busy.
        if (vm.IsOrderBusy) return;

        if (IsDetailsOpen)
        {
            // Clicking the card already shown (selection intact) does nothing.
            if (ActiveMenuId == card.Id && !IsDetailsDirty) return;
            // Opening another card goes through the discard confirmation; choosing KEEP leaves the
            // current details in place.
            if (!ConfirmCloseDetails()) return;
        }

        // When SelectMenuInline returns null, no details panel opens; any earlier one was already
        // closed above.
        if (vm.SelectMenuInline(card) is { } composer)
            ShowDetails(composer, card.Item);
    }

    void OnMenuAreaSizeChanged(object sender, SizeChangedEventArgs e) => UpdateMenuItemWidth();

    void OnMenuScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.ViewportWidthChange != 0) UpdateMenuItemWidth();
    }

    void UpdateMenuItemWidth()
    {
        // Falls back to the actual width minus padding when the viewport width is not yet
        // available.
        double viewport = MenuScroll.ViewportWidth > 0 ? MenuScroll.ViewportWidth
            : MenuScroll.ActualWidth - MenuScroll.Padding.Left - MenuScroll.Padding.Right;
        // A hidden ScrollViewer transiently reports a zero width; keep the last good width.
        if (viewport <= 0) return;
        MenuColumns = ColumnsFor(viewport);
        // Width per column, floored to hundredths and reduced by 0.01 so that columns × width
        // stays under viewport + 6. For example, 600 gives 4 columns, 606/4 = 151.5, so 151.49 and
        // 4 × 151.49 = 605.96.
        MenuItemWidth = (Math.Floor((viewport + 6) / MenuColumns * 100) / 100) - 0.01;
    }

    void OnClearSearch(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainPosViewModel vm) vm.SearchMenu = "";
        MenuSearch.Focus();
    }
    /// <summary>
    /// Pages 70% of the visible width per arrow; the left step is kept from going below 0.
    /// </summary>
    void OnCategoryLeft(object sender, RoutedEventArgs e)
        => CategoryScroll.ScrollToHorizontalOffset(Math.Max(0, CategoryScroll.HorizontalOffset - CategoryScroll.ViewportWidth * 0.7));
    void OnCategoryRight(object sender, RoutedEventArgs e)
        => CategoryScroll.ScrollToHorizontalOffset(CategoryScroll.HorizontalOffset + CategoryScroll.ViewportWidth * 0.7);
    void OnCategoryScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        double max = CategoryScroll.ScrollableWidth, off = CategoryScroll.HorizontalOffset;
        // A 1 px tolerance hides each arrow when there is nothing to scroll or the strip is
        // already at that end.
        CatLeft.Visibility = max > 1 && off > 1 ? Visibility.Visible : Visibility.Collapsed;
        CatRight.Visibility = max > 1 && off < max - 1 ? Visibility.Visible : Visibility.Collapsed;
    }
    void OnBack(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    void OnManagement(object sender, RoutedEventArgs e) => ManagementRequested?.Invoke(this, EventArgs.Empty);
    public event EventHandler? MoreRequested;
    void OnMore(object sender, RoutedEventArgs e) => MoreRequested?.Invoke(this, EventArgs.Empty);
    void OnToggleMember(object sender, RoutedEventArgs e)
        => MemberRow.Visibility = MemberRow.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Current totals layout; it starts as wide, so a first wide measurement leaves the XAML layout
    /// untouched.
    /// </summary>
    bool _sumNarrow;
    void OnSumGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 340px the totals are stacked one pair per row.
        bool narrow = SumGrid.ActualWidth > 0 && SumGrid.ActualWidth < 340;
        if (narrow == _sumNarrow) return;
        _sumNarrow = narrow;
        // Children are taken in label/value pairs: i/2 is the pair, odd i is the value. Narrow
        // puts one pair per row, label spanning columns 0–3 and value in column 4. Wide puts two
        // pairs per row at columns 0/1 and 3/4. Child 5 goes to row 2, column 4 when narrow, and
        // to row 1, column 1 when wide.
        var children = SumGrid.Children.OfType<FrameworkElement>().ToList();
        // Ensures the four rows that the narrow layout can address exist.
        while (SumGrid.RowDefinitions.Count < 4)
            SumGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
        for (int i = 0; i < children.Count; i++)
        {
            int pair = i / 2; bool right = i % 2 == 1;
            if (narrow)
            {
                Grid.SetRow(children[i], pair);
                Grid.SetColumn(children[i], right ? 4 : 0);
                Grid.SetColumnSpan(children[i], right ? 1 : 4);
            }
            else
            {
                Grid.SetRow(children[i], pair / 2);
                Grid.SetColumn(children[i], (pair % 2 == 0 ? 0 : 3) + (right ? 1 : 0));
                Grid.SetColumnSpan(children[i], 1);
            }
        }
        // Rows from index 2 only hold content in narrow mode; wide mode collapses them to zero
        // height.
        for (int i = 2; i < SumGrid.RowDefinitions.Count; i++)
            SumGrid.RowDefinitions[i].Height = narrow ? new GridLength(22) : new GridLength(0);
    }
    // Reports a tap on a disabled pay button, which raises no Click of its own.
    void OnPayPreviewDown(object sender, MouseButtonEventArgs e)
    {
        // Hit-tests each button against the press position; the first button under the pointer
        // ends the search, and only a disabled one is reported.
        if (sender is not Panel row || DataContext is not MainPosViewModel vm) return;
        foreach (var b in row.Children.OfType<Button>())
        {
            var p = e.GetPosition(b);
            if (p.X < 0 || p.Y < 0 || p.X > b.ActualWidth || p.Y > b.ActualHeight) continue;
            if (!b.IsEnabled) vm.ReportPayTapDisabled(b.Command);
            return;
        }
    }
    void OnPayMore(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm || sender is not Button btn) return;
        // A fresh popup menu is built above the button on each press, so its entries follow the
        // current UseCashCard and UsePrepaid settings.
        var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        if (Application.Current?.TryFindResource("Menu.Popup") is Style popup) menu.Style = popup;
        AddMenu(menu, "Payment options (Delivery …)",
            new RelayCommand(() => vm.OpenTablePaymentForSelected(),
                () => vm.CanOpenTablePayment && !vm.IsOrderBusy));
        if (vm.UseCashCard) AddMenu(menu, UiText.Tr("COMMON.cash-card-pay"), vm.PayCashCardCommand);
        if (vm.UsePrepaid) AddMenu(menu, UiText.Tr("COMMON.prepaid"), vm.PayPrepaidCommand);
        AddMenu(menu, UiText.Tr("COMMON.cancel"), vm.CancelOrderCommand, danger: true);
        menu.IsOpen = true;
    }
    static void AddMenu(ContextMenu menu, string header, System.Windows.Input.ICommand command, bool danger = false)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header, Command = command, MinHeight = 44, FontSize = 15 };
        if (Application.Current?.TryFindResource(danger ? "Menu.Danger" : "Menu.Item") is Style itemStyle) item.Style = itemStyle;
        menu.Items.Add(item);
    }

    // === Item details panel =====================================================
    void OnDetailsCancel(object sender, RoutedEventArgs e) => CloseDetails();

    void OnDetailsAdd(object sender, RoutedEventArgs e)
    {
        if (Composer is not { } c || DataContext is not MainPosViewModel vm) return;
        // Does nothing while busy or while the composer reports it cannot submit.
        if (vm.IsOrderBusy || !c.CanSubmit) return;
        // Table identity, not just tab: another table on the same source tab keeps the
        // same SelectedTab, which would have added this item to the wrong order.
        if (vm.SelectedTableId != _detailsTableId || vm.SelectedTab != _detailsTab)
        {
            vm.ShowViewNotice("Table changed. Item was not added.");
            CloseDetails();
            return;
        }
        // Details stay open when AddComposedItems returns false, so the selection can be retried.
        if (vm.AddComposedItems(c, ActiveMenuId)) CloseDetails();
    }

    void OnQtyMinus(object sender, RoutedEventArgs e) => Composer?.MinusQtyCommand.Execute(null);
    void OnQtyPlus(object sender, RoutedEventArgs e) => Composer?.PlusQtyCommand.Execute(null);

    /// <summary>
    /// Option buttons carry the option name string as their DataContext.
    /// </summary>
    void OnOptionClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: string name })
        {
            Composer?.SelectOptionCommand.Execute(name);
            // The total is refreshed directly after the command as well as through
            // OnComposerChanged.
            UpdateItemTotal();
        }
    }
    void OnFlavorClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: FlavorRow row })
        {
            Composer?.ToggleFlavorCommand.Execute(row);
            UpdateItemTotal();
        }
    }
    void OnTakeawayRowUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OnToggleTakeaway(sender, e);
        // Marked handled so the mouse-up does not continue through the enclosing elements.
        e.Handled = true;
    }
    void OnToggleTakeaway(object sender, RoutedEventArgs e) { if (Composer is { } c) c.ItemTakeout = !c.ItemTakeout; }
    void OnClearMemo(object sender, RoutedEventArgs e) { if (Composer is { } c) c.Memo = ""; MemoBox.Focus(); }

    void OnStepPlus(object sender, RoutedEventArgs e) => Step(sender, true);
    void OnStepMinus(object sender, RoutedEventArgs e) => Step(sender, false);
    /// <summary>
    /// Dispatches on the wrapped row type to the matching plus or minus composer command; unknown
    /// row types run no command, but the total is still refreshed.
    /// </summary>
    void Step(object sender, bool plus)
    {
        if (Composer is not { } c || sender is not FrameworkElement { DataContext: StepRowAdapter row }) return;
        switch (row.Source)
        {
            case SelectionRow s: (plus ? c.PlusSelectionCommand : c.MinusSelectionCommand).Execute(s); break;
            case OptionQtyRow o: (plus ? c.PlusOptionCommand : c.MinusOptionCommand).Execute(o); break;
            case AddonRowVm a: (plus ? c.PlusAddonCommand : c.MinusAddonCommand).Execute(a); break;
        }
        UpdateItemTotal();
    }

    /// <summary>
    /// Header model for one selection group. A blank name is shown as "Items" and HasOwnName
    /// records that the name was blank.
    /// </summary>
    public sealed class SelectionGroupAdapter(string name, int limit, List<StepRowAdapter> rows) : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string Name { get; } = string.IsNullOrWhiteSpace(name) ? "Items" : name;
        public bool HasOwnName { get; } = !string.IsNullOrWhiteSpace(name);
        // Set once all groups of the item are known.
        public bool ShowHeader { get; set; }
        public int Limit { get; } = limit;
        public List<StepRowAdapter> Rows { get; } = rows;
        public int Selected => Rows.Sum(r => r.Count);
        public string CountText => $"{Selected} / {Limit}";
        /// <summary>
        /// Warns only when under a positive limit; going over does not mark the group, unlike the
        /// set-menu counter.
        /// </summary>
        public bool IsShort => Limit > 0 && Selected < Limit;
        /// <summary>
        /// Only CountText and IsShort are re-raised, because the row counts behind Selected are
        /// changed by the composer and not by this adapter.
        /// </summary>
        public void Refresh()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CountText)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsShort)));
        }
    }

    /// <summary>
    /// Gives the three composer row types one bindable shape for the step lists.
    /// </summary>
    public sealed class StepRowAdapter : System.ComponentModel.INotifyPropertyChanged
    {
        public StepRowAdapter(object source)
        {
            Source = source;
            if (source is System.ComponentModel.INotifyPropertyChanged npc)
                npc.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Count) || e.PropertyName == null) OnChanged(nameof(Count)); };
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public object Source { get; }
        public string Name => Source switch
        {
            SelectionRow s => s.Name, OptionQtyRow o => o.Name, AddonRowVm a => a.Name, _ => ""
        };
        /// <summary>
        /// Selection rows read "Included", add-ons show their price, and option rows get no
        /// subtitle, so HasSub is false for them.
        /// </summary>
        public string Sub => Source switch
        {
            SelectionRow => "Included",
            AddonRowVm a => "+ " + a.PriceText,
            _ => ""
        };
        public bool HasSub => !string.IsNullOrWhiteSpace(Sub);
        public int Count => Source switch
        {
            SelectionRow s => s.Count, OptionQtyRow o => o.Count, AddonRowVm a => a.Count, _ => 0
        };
        void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
