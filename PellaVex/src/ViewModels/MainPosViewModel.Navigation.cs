/*
 * Backs the main POS screen with its commands, derived state flags and the handlers for selecting
 * tabs, zones, tables, categories and menu items. Choosing a tab sets SelectedTab, which raises
 * change notifications for every property derived from it, and then branches to the takeout,
 * ticket or table flow. The menu list is built in three steps: BuildMenus loads the shown items,
 * RebuildCategories filters categories and picks one, and RefreshVisibleMenus fills VisibleMenus
 * from the search text or that category. Table selection goes from OnSelectTable through
 * ApplyTableSelection, which updates the receipt title, the receipt, the payment commands and the
 * receipt/menu segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    public RelayCommand<ReceiptLineViewModel> IncreaseQtyCommand { get; }
    public RelayCommand<ReceiptLineViewModel> DecreaseQtyCommand { get; }
    public RelayCommand<ReceiptLineViewModel> RemoveReceiptLineCommand { get; }
    public RelayCommand PayCashCommand { get; }
    public RelayCommand PayCardCommand { get; }
    public RelayCommand PayEPayCommand { get; }
    public RelayCommand OpenCustomerDisplayCommand { get; }
    public bool CustomerBillOnDisplay => _customerDisplay.ViewModel.IsBill;
    public RelayCommand ToggleReceiptItemsCommand { get; }
    public event System.Action? CompactOrderCompleted;
    public RelayCommand ConfirmOrderCommand { get; }
    public RelayCommand CancelOrderCommand { get; }
    public RelayCommand DiscardUnconfirmedCommand { get; }
    public RelayCommand HideMenuPanelCommand { get; }
    public RelayCommand OpenCashDrawerCommand { get; }
    public RelayCommand PrinterSettingsCommand { get; }
    public RelayCommand PrinterHealthCommand { get; }
    public RelayCommand<string?> PreviewPosScreenCommand { get; }
    public PrinterHealthViewModel PrinterHealth { get; }
    public RelayCommand ReprintLastCommand { get; }
    public RelayCommand SalesListCommand { get; }
    public RelayCommand CreateTakeoutCommand { get; }
    public RelayCommand<TakeoutCardViewModel> SelectTakeoutCommand { get; }
    public RelayCommand OpenDiscountPadCommand { get; }
    public RelayCommand SetDiscountPercentCommand { get; }
    public RelayCommand SetDiscountCashCommand { get; }
    public RelayCommand<TableSlotViewModel?> StartMoveTableCommand { get; }
    public RelayCommand<TableSlotViewModel?> JoinTablesCommand { get; }
    public RelayCommand<TableSlotViewModel?> ReleaseJoinCommand { get; }
    public RelayCommand<TableSlotViewModel?> RenameTableCommand { get; }
    public RelayCommand<TableSlotViewModel?> ChangeTableTextColorCommand { get; }
    public RelayCommand<TableSlotViewModel?> ChangeToTakeoutCommand { get; }
    public RelayCommand<TableSlotViewModel?> ReprintTableOrderCommand { get; }
    public RelayCommand<TakeoutCardViewModel?> ReprintTakeoutCommand { get; }
    public RelayCommand<TakeoutCardViewModel?> CancelTakeoutCommand { get; }
    public RelayCommand<TakeoutCardViewModel?> CompleteTakeoutCommand { get; }

    public bool HasReceiptItems { get; private set; }

    public bool ShowReceiptItems
    {
        get => _showReceiptItems;
        // Notifies ReceiptItemsGlyph only when the value actually changes, because the glyph has
        // no backing field of its own and is refreshed nowhere else in this file.
        private set { if (SetProperty(ref _showReceiptItems, value)) RaisePropertyChanged(nameof(ReceiptItemsGlyph)); }
    }

    public string ReceiptItemsGlyph => _showReceiptItems ? "\uE70E" : "\uE70D";

    /// <summary>
    /// False when an order confirmation is in progress, when there is no current order, or when the
    /// order's Updated flag is not set.
    /// </summary>
    public bool CanOrder => !_confirmingOrder && GetCurrentOrder(false)?.Updated == true;
    /// <summary>
    /// An order counts as existing only when it has a positive Id; a missing order and an Id of 0
    /// both count as new.
    /// </summary>
    public bool IsExistingOrder => (GetCurrentOrder(false)?.Id ?? 0) > 0;
    public int OrderItemCount => GetCurrentOrder(false)?.Items.Count ?? 0;
    /// <summary>
    /// The property pattern captures the order so that GetCurrentOrder is called only once.
    /// </summary>
    public int NewOrderCount => GetCurrentOrder(false) is { } order ? Services.OrderService.GetNewOrderCount(order) : 0;
    public string OrderButtonText => OrderConfirmUi.ReceiptButtonText(IsExistingOrder, OrderItemCount, UiText.CurrentLang);
    public string MenuOrderButtonText => OrderConfirmUi.MenuButtonText(IsExistingOrder, OrderItemCount, NewOrderCount,
        UiText.CurrentLang);
    public bool ShowMenuPanel => OrderConfirmUi.ShowMenuPanel(IsAddMenuSegment, _menuPanelOpen);
    public string SubReceiptTitle => GetDisplayName();
    public string SubReceiptOrderId => OrderConfirmUi.HeaderOrderId(GetCurrentOrder(false)?.Id ?? 0);
    public bool HasUnconfirmedLines => ReceiptLines.Any(x => x.IsUnconfirmed);
    public int PosScreenLayout => _options.PosScreenLayout;
    public bool IsOrderBusy => IsPrinting || _confirmingOrder;
    /// <summary>
    /// True if any receipt line is still unconfirmed or the order's Updated flag is set; either one
    /// is enough.
    /// </summary>
    public bool HasUnsentOrderChanges => HasUnconfirmedLines || GetCurrentOrder(false)?.Updated == true;
    /// <summary>
    /// Any positive _moveFromTableId puts the screen in move mode; while it is set, OnSelectTable
    /// sends clicks to FinishMoveTableAsync instead of selecting the table.
    /// </summary>
    public bool IsMovingTable => _moveFromTableId > 0;
    public int SelectedTableId => Floor.SelectedTable?.TableId ?? 0;
    /// <summary>
    /// Needs the table tab and a selected table that is not empty and has Ordered status; the
    /// captured t is not used.
    /// </summary>
    public bool CanOpenTablePayment => IsTableTab && Floor.SelectedTable is { IsEmpty: false, Status: EnumTableStatus.Ordered } t;

    public void OpenTablePaymentForSelected()
    {
        // Checks CanOpenTablePayment again so that a call from the view cannot open payment for an
        // empty or unordered table.
        if (Floor.SelectedTable is { } t && CanOpenTablePayment)
            OnDoubleClickTable(t);
    }

    public void ShowViewNotice(string message) => ShowNotice(message);
    public bool IsTableTab => SelectedTab == EnumTab.Table;
    public bool IsTakeoutTab => SelectedTab == EnumTab.Takeout;
    public bool IsOrderTicketTab => SelectedTab is EnumTab.Takeout or EnumTab.PreOrder or EnumTab.Outstanding or EnumTab.Delivery;
    public bool IsReservationTab => SelectedTab == EnumTab.Reservation;
    public bool IsQueueTab => SelectedTab == EnumTab.Queue;
    public bool ShowTicketFabAdd => SelectedTab is EnumTab.Takeout or EnumTab.PreOrder or EnumTab.Delivery;
    public bool ShowTicketFabClear => SelectedTab == EnumTab.Takeout;
    public bool ShowTicketFabHistory => SelectedTab == EnumTab.PreOrder;
    /// <summary>
    /// Shown only when the selected tab is neither the table tab nor a ticket tab.
    /// </summary>
    public bool ShowPlaceholderTab => !IsTableTab && !IsTicketTab;
    public bool ShowZoneBar => IsTableTab && Floor.ShowZoneBar;
    public bool HasTakeouts => Takeouts.Count > 0;
    /// <summary>
    /// Only a DisType of "1" means cash; a missing order or any other value, including null, counts
    /// as a percent discount.
    /// </summary>
    public bool IsDiscountPercent => GetCurrentOrder(false)?.DisType != "1";
    public bool IsDiscountCash => !IsDiscountPercent;
    public string DiscountValueText
    {
        get
        {
            // Examples: with DisValue "10", percent mode gives "10%" and cash mode gives "10"; a
            // missing order or a blank value gives "0%" or "0".
            var o = GetCurrentOrder(false);
            if (o == null || string.IsNullOrWhiteSpace(o.DisValue))
                return IsDiscountPercent ? "0%" : "0";
            return IsDiscountPercent ? o.DisValue + "%" : o.DisValue;
        }
    }

    public bool IsMdSelected => SelectedMenuGroup == EnumMenuGroup.Restaurant;
    public bool IsCpSelected => SelectedMenuGroup == EnumMenuGroup.ChickenPlus;
    /// <summary>
    /// Scans every loaded category, including those hidden from the POS menu, so the channel switch
    /// can appear from hidden categories too.
    /// </summary>
    public bool ShowGrabChannel => _resource.Categories.Any(c => CategoryChannel(c) == ChannelCodes.Grab);
    public bool ShowFoodpandaChannel => _resource.Categories.Any(c => CategoryChannel(c) == ChannelCodes.Foodpanda);
    public bool ShowMenuChannel => ShowGrabChannel || ShowFoodpandaChannel;
    public bool IsChannelRegular => SelectedMenuChannel == ChannelCodes.Regular;
    public bool IsChannelGrab => SelectedMenuChannel == ChannelCodes.Grab;
    public bool IsChannelFoodpanda => SelectedMenuChannel == ChannelCodes.Foodpanda;
    public bool IsReceiptSegment => ReceiptOrMenu == 0;
    public bool IsAddMenuSegment => ReceiptOrMenu == 1;

    public int SelectedTab
    {
        get => _selectedTab;
        private set
        {
            // Dependent properties are raised only when the tab really changes. Any new property
            // derived from SelectedTab must be added here, or bindings to it will go stale.
            if (SetProperty(ref _selectedTab, value))
            {
                RaisePropertyChanged(nameof(IsTableTab));
                RaisePropertyChanged(nameof(IsTakeoutTab));
                PrintTakeoutQrCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(IsTicketTab));
                RaisePropertyChanged(nameof(IsOrderTicketTab));
                RaisePropertyChanged(nameof(IsReservationTab));
                RaisePropertyChanged(nameof(IsQueueTab));
                RaisePropertyChanged(nameof(ShowTicketFabAdd));
                RaisePropertyChanged(nameof(ShowTicketFabClear));
                RaisePropertyChanged(nameof(ShowTicketFabHistory));
                RaisePropertyChanged(nameof(ShowPlaceholderTab));
                RaisePropertyChanged(nameof(ShowZoneBar));
                RaisePropertyChanged(nameof(PlaceholderTabTitle));
                RaisePropertyChanged(nameof(CanCreateTicket));
                RaisePropertyChanged(nameof(TicketCreateLabel));
                RaisePropertyChanged(nameof(HasTickets));
            }
        }
    }

    /// <summary>
    /// 0 selects the receipt segment and 1 selects the add-menu segment.
    /// </summary>
    public int ReceiptOrMenu
    {
        get => _receiptOrMenu;
        set
        {
            // When the segment changes, the segment flags, the category panel, the menu panel
            // state and the order state are all refreshed together.
            if (SetProperty(ref _receiptOrMenu, value))
            {
                RaisePropertyChanged(nameof(IsReceiptSegment));
                RaisePropertyChanged(nameof(IsAddMenuSegment));
                RaiseCategoryPanelVisibility();
                SyncMenuPanelFromSegment();
                RaiseOrderState();
            }
        }
    }

    public string ClockDate { get => _clockDate; private set => SetProperty(ref _clockDate, value); }
    public string ClockTime { get => _clockTime; private set => SetProperty(ref _clockTime, value); }
    public string? NoticeMessage { get => _noticeMessage; private set => SetProperty(ref _noticeMessage, value); }
    public string SearchMenu
    {
        get => _searchMenu;
        set
        {
            // The visible list is recomputed only when the text changes, so setting the same value
            // again does not refresh it.
            if (SetProperty(ref _searchMenu, value))
                RefreshVisibleMenus();
        }
    }

    /// <summary>
    /// Changing the menu group rebuilds the category chips, and that rebuild also refreshes the
    /// visible menus.
    /// </summary>
    public string SelectedMenuGroup { get => _selectedMenuGroup; private set { if (SetProperty(ref _selectedMenuGroup, value)) { RaisePropertyChanged(nameof(IsMdSelected)); RaisePropertyChanged(nameof(IsCpSelected)); RebuildCategories(); } } }
    public string ReceiptTitle { get => _receiptTitle; private set => SetProperty(ref _receiptTitle, value); }
    public bool MoreMenuOpen { get => _moreMenuOpen; set => SetProperty(ref _moreMenuOpen, value); }

    /// <summary>
    /// The table tab and any unlisted tab id get an empty title.
    /// </summary>
    public string PlaceholderTabTitle => SelectedTab switch
    {
        EnumTab.Takeout => UiText.Tr("COMMON.takeout"),
        EnumTab.Outstanding => UiText.Tr("COMMON.outstanding"),
        EnumTab.Delivery => UiText.Tr("COMMON.tab-delivery"),
        EnumTab.Reservation => UiText.Tr("COMMON.reservation"),
        EnumTab.Queue => UiText.Tr("COMMON.queue"),
        EnumTab.PreOrder => UiText.Tr("COMMON.tab-pre-order"),
        _ => "",
    };

    /// <summary>
    /// For example, 3 occupied tables out of 12 gives "3/12".
    /// </summary>
    public string SeatText => $"{Floor.OccupiedCount}/{Floor.TableCount}";

    /// <summary>
    /// Tabs are added in a fixed order and the takeout tab is always included. Tabs is appended to
    /// and never cleared here, so each call adds entries again.
    /// </summary>
    private void BuildTabs()
    {
        AddTab(EnumTab.Table, "COMMON.table", _options.UseTable);
        AddTab(EnumTab.Takeout, "COMMON.takeout", true);
        AddTab(EnumTab.Outstanding, "COMMON.outstanding", _options.UseOutstanding);
        AddTab(EnumTab.Delivery, "COMMON.tab-delivery", _options.UseDelivery);
        AddTab(EnumTab.Reservation, "COMMON.reservation", _options.UseReserve);
        AddTab(EnumTab.Queue, "COMMON.queue", _options.UseQueue);
        AddTab(EnumTab.PreOrder, "COMMON.tab-pre-order", _options.UsePreOrder);
    }

    private void AddTab(int id, string title, bool visible)
    {
        if (visible)
            Tabs.Add(new MainTabItemViewModel(id, title));
    }

    private void SyncTabs()
    {
        foreach (var t in Tabs)
            t.IsSelected = t.TabId == SelectedTab;
    }

    /// <summary>
    /// Each chip's count is taken over all tables on the floor, not just the selected zone; tables
    /// with an Id of 0 or less are not counted.
    /// </summary>
    private void SyncZoneChips()
    {
        var all = Floor.GetAllTables();
        foreach (var zone in ZoneChips)
        {
            zone.IsSelected = zone.Id == Floor.SelectedZoneId;
            zone.Count = all.Count(t => t.Id > 0 && t.ZoneId == zone.Id);
        }
    }

    private void BuildMenus()
    {
        // Rebuilds the full item list from the loaded resources and skips items that are deleted
        // or not shown on the POS menu. Items that are not simple get NeedsDetails set.
        _allMenus.Clear();
        var items = _resource.Items.AsEnumerable();
        if (_options.UseMenuOrder)
            items = items.OrderBy(x => MenuPriority.ToInt(x.Priority));
        foreach (var m in items)
        {
            if (m.Deleted != 0 || m.VisiblePosMenu == 0)
                continue;
            _allMenus.Add(new MenuCardViewModel(m) { NeedsDetails = !IsSimpleMenuItem(m) });
        }
        RebuildCategories();
    }

    private void RebuildCategories()
    {
        // Categories are shown only when they are POS-visible, sorted by priority and filtered by
        // menu group and channel. The previously selected category is kept if it is still present.
        Categories.Clear();
        var hq = Branch.Hq ?? "";
        var visibleCategories = _resource.Categories
            .Where(IsPosVisibleCategory)
            .OrderBy(c => MenuPriority.ToInt(c.Priority))
            .ToList();

        IEnumerable<Category> ordered;
        // For a ChickenPlus head office, non-drink categories of the chosen market come first,
        // followed by the drink categories of the current channel whatever their market. As a
        // result, drinks appear in both menu groups.
        if (string.Equals(hq, EnumMenuGroup.ChickenPlus, StringComparison.OrdinalIgnoreCase))
        {
            var mi = visibleCategories.Where(c => MatchesMarket(c.Market, SelectedMenuGroup) && MatchesChannel(c) && !IsDrinks(c));
            var od = visibleCategories.Where(c => IsDrinks(c) && MatchesChannel(c));
            ordered = mi.Concat(od);
        }
        else
        {
            ordered = visibleCategories.Where(c => MatchesMarket(c.Market, SelectedMenuGroup) && MatchesChannel(c));
        }

        foreach (var c in ordered)
        {
            // The chip count comes from _allMenus, which already excludes deleted and hidden
            // items; if BuildMenus has not run yet, every count is 0.
            var n = _allMenus.Count(m => m.CategoryId == c.ResolvedId);
            Categories.Add(new CategoryChipViewModel(c, n));
        }

        // Falls back to the first chip when the old category is gone. With no chips the id becomes
        // 0, and the menu list stays empty unless a search is active.
        var first = Categories.FirstOrDefault(c => c.Id == _selectedCategoryId) ?? Categories.FirstOrDefault();
        _selectedCategoryId = first?.Id ?? 0;
        foreach (var c in Categories)
            c.IsSelected = c.Id == _selectedCategoryId;
        RefreshVisibleMenus();
        RaisePropertyChanged(nameof(ShowGrabChannel));
        RaisePropertyChanged(nameof(ShowFoodpandaChannel));
        RaisePropertyChanged(nameof(ShowMenuChannel));
        RaiseCategoryPanelVisibility();
    }

    /// <summary>
    /// An explicit Grab or Foodpanda channel wins. Otherwise the name is searched without regard to
    /// case, "grab" before "panda", and everything else is Regular. Example: Channel null and Name
    /// "GrabFood Sets" gives Grab.
    /// </summary>
    private static string CategoryChannel(Category category)
    {
        var explicitChannel = (category.Channel ?? "").Trim().ToUpperInvariant();
        if (explicitChannel is ChannelCodes.Grab or ChannelCodes.Foodpanda)
            return explicitChannel;
        var name = category.Name ?? "";
        if (name.Contains("grab", StringComparison.OrdinalIgnoreCase))
            return ChannelCodes.Grab;
        if (name.Contains("panda", StringComparison.OrdinalIgnoreCase))
            return ChannelCodes.Foodpanda;
        return ChannelCodes.Regular;
    }

    private bool MatchesChannel(Category category)
    {
        // When no category belongs to a delivery channel, the channel filter is switched off and
        // every category passes.
        if (!ShowMenuChannel)
            return true;
        return CategoryChannel(category) == SelectedMenuChannel;
    }

    private static bool MatchesMarket(string market, string group)
    {
        // A category with no market belongs only to the Restaurant group.
        if (string.IsNullOrWhiteSpace(market))
            return group == EnumMenuGroup.Restaurant;
        return string.Equals(market, group, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDrinks(Category category) =>
        string.Equals(category.Attr, "drinks", StringComparison.OrdinalIgnoreCase);

    private static bool IsPosVisibleCategory(Category category)
    {
        // Categories whose Attr is "private" are always hidden. All other categories need
        // VisiblePosMenu to be exactly 1.
        if (string.Equals(category.Attr, "private", StringComparison.OrdinalIgnoreCase))
            return false;
        return category.VisiblePosMenu == 1;
    }

    private void RefreshVisibleMenus()
    {
        // A non-blank search text matches against every menu and ignores the selected category.
        // Without search text, only the selected category's items are listed, and a category id of
        // 0 lists nothing.
        VisibleMenus.Clear();
        var kw = SearchMenu.Trim();
        foreach (var m in _allMenus)
        {
            if (!string.IsNullOrEmpty(kw))
            {
                if (MenuNames.Matches(m.Item, kw))
                    VisibleMenus.Add(m);
            }
            else if (_selectedCategoryId > 0 && m.CategoryId == _selectedCategoryId)
                VisibleMenus.Add(m);
        }
    }

    private void OnSelectTable(TableSlotViewModel? slot)
    {
        if (slot == null || slot.IsEmpty || !IsTableTab)
            return;
        // In move mode the click picks the move target, and no table selection happens.
        if (_moveFromTableId > 0)
        {
            _ = FinishMoveTableAsync(slot.TableId);
            return;
        }
        var selected = Floor.SelectTable(slot.TableId);
        // Remove returns true only if the table had a pending staff call; the ring timer stops
        // when the last pending call is cleared.
        if (_staffCallTableIds.Remove(slot.TableId) && _staffCallTableIds.Count == 0)
            _staffCallRingTimer.Stop();
        ApplyTableSelection(selected, fromUser: true);
    }

    private void ApplyTableSelection(TableSlotViewModel? selected, bool fromUser)
    {
        // With no table selected, the title is cleared and the receipt fold state is keyed to
        // table id 0.
        if (selected == null)
        {
            ReceiptTitle = "";
            FoldReceiptItems("table", 0);
            return;
        }
        FoldReceiptItems("table", selected.TableId);
        ReceiptTitle = string.IsNullOrWhiteSpace(selected.DisplayName)
            ? selected.Name
            : selected.DisplayName;
        // The daily number is added only when both it and the order id are positive. For example,
        // Name "T5" with DailyId 23 gives "T5  #23".
        if (selected.DailyId > 0 && selected.OrderId > 0)
            ReceiptTitle = $"{ReceiptTitle}  #{selected.DailyId}";
        RefreshReceipt();
        RaiseOrderState();
        // Switching tables changes the current order, so the payment commands must check again
        // whether they can run.
        PayCashCommand.RaiseCanExecuteChanged();
        PayCardCommand.RaiseCanExecuteChanged();
        PayEPayCommand.RaiseCanExecuteChanged();
        PayPrepaidCommand.RaiseCanExecuteChanged();
        var o = GetCurrentOrder(false);
        // Shows the receipt when the order has items and the add-menu segment otherwise; the
        // ReceiptOrMenu setter reacts only if the value changes.
        ReceiptOrMenu = o != null && o.Items.Count > 0 ? 0 : 1;
        if (fromUser)
            AppLog.Info($"Table selected id={selected.TableId} orderId={selected.OrderId}");
    }

    private void OnDoubleClickTable(TableSlotViewModel slot)
    {
        if (slot == null || slot.IsEmpty || !IsTableTab)
            return;
        // The table is selected first so that GetCurrentOrder below returns this table's order;
        // the dialog opens only for tables with Ordered status.
        OnSelectTable(slot);
        if (slot.Status != EnumTableStatus.Ordered)
            return;

        var order = GetCurrentOrder(false);
        // The amount due is 0 when there is no current order.
        var choice = TablePaymentWindow.Ask(
            slot.DisplayName,
            _options.UsePrepaid,
            DeliveryNames(),
            order == null ? 0m : TableOps.PayAmountDue(order),
            order?.Items.Count ?? 0);
        if (choice == null)
            return;
        // Dialog actions are mapped to payment method names, for example "ECash" becomes "E-Pay".
        // A delivery payment needs a non-blank method, and the async calls are started without
        // being awaited.
        switch (choice.Value.Action)
        {
            case "Cash":
                _ = PayAsync("Cash");
                break;
            case "Card":
                _ = PayAsync("Card");
                break;
            case "ECash":
                _ = PayAsync("E-Pay");
                break;
            case "Prepaid":
                _ = PayAsync("Prepaid");
                break;
            case "Delivery":
                if (!string.IsNullOrWhiteSpace(choice.Value.Method))
                    _ = PayAsync("Delivery", choice.Value.Method);
                break;
            case "Print":
                ReprintTableOrderAsync(slot);
                break;
            case "Cancel":
                _ = CancelOrderAsync();
                break;
        }
    }

    /// <summary>
    /// Works like OnDoubleClickTable for takeout ticket cards, and only on the takeout tab. The
    /// card is selected first, and payment opens only for an Ordered takeout.
    /// </summary>
    public void OpenTakeoutPayment(TicketCardViewModel? card)
    {
        if (card is not { Kind: "takeout" } || !IsTakeoutTab)
            return;
        OnSelectTicket(card);
        // The card and its takeout are matched by Id; if no takeout has that Id, nothing happens.
        var takeoutEntry = Takeouts.FirstOrDefault(x => x.Id == card.Id);
        if (takeoutEntry == null || takeoutEntry.Takeout.Status != EnumTableStatus.Ordered)
            return;

        var order = GetCurrentOrder(false);
        var choice = TablePaymentWindow.Ask(
            takeoutEntry.Name,
            _options.UsePrepaid,
            DeliveryNames(),
            order == null ? 0m : TableOps.PayAmountDue(order),
            order?.Items.Count ?? 0);
        if (choice == null)
            return;
        switch (choice.Value.Action)
        {
            case "Cash":
                _ = PayAsync("Cash");
                break;
            case "Card":
                _ = PayAsync("Card");
                break;
            case "ECash":
                _ = PayAsync("E-Pay");
                break;
            case "Prepaid":
                _ = PayAsync("Prepaid");
                break;
            case "Delivery":
                if (!string.IsNullOrWhiteSpace(choice.Value.Method))
                    _ = PayAsync("Delivery", choice.Value.Method);
                break;
            case "Print":
                ReprintTakeoutAsync(takeoutEntry);
                break;
            // Cancelling here cancels the takeout entry itself rather than calling
            // CancelOrderAsync as the table dialog does.
            case "Cancel":
                CancelTakeoutAsync(takeoutEntry);
                break;
        }
    }

    private IReadOnlyList<string> DeliveryNames()
    {
        if (string.IsNullOrWhiteSpace(Branch.Deliveries))
            return Array.Empty<string>();
        // Entries are separated by ';' and the name is the part before the first comma. Example:
        // "Grab,x;Panda,y;;" gives ["Grab", "Panda"]; blank names are dropped.
        return Branch.Deliveries.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Split(',')[0].Trim())
            .Where(name => name.Length > 0)
            .ToList();
    }

    private void OnSelectTab(MainTabItemViewModel? tab)
    {
        if (tab == null) return;
        // The tab flags must be updated before the branch below, because the IsTakeoutTab,
        // IsTicketTab and IsTableTab checks read SelectedTab.
        SelectedTab = tab.TabId;
        SyncTabs();
        MoreMenuOpen = false;
        if (IsTakeoutTab)
        {
            // Opening the takeout tab with no selection picks the first takeout, if any, before
            // the tickets are synced.
            if (_selectedTakeout == null && Takeouts.Count > 0)
                OnSelectTakeout(Takeouts[0]);
            SyncTicketsFromTakeouts();
            ApplyTakeoutSelection();
        }
        else if (IsTicketTab)
            _ = LoadTicketsForTabAsync();
        else if (IsTableTab)
            ApplyTableSelection(Floor.SelectedTable ?? Floor.SelectDefault(), fromUser: false);
        AppLog.Info("Tab " + tab.Title);
    }

    private void OnSelectZone(ZoneChipViewModel? zone)
    {
        if (zone == null) return;
        Floor.SelectZone(zone.Id);
        // Zone chips are synced after the floor changes zone, so the selected state and the counts
        // reflect the new zone.
        SyncZoneChips();
        if (Floor.SelectedTable == null)
            ApplyTableSelection(Floor.SelectDefault(), fromUser: false);
        else
            ApplyTableSelection(Floor.SelectedTable, fromUser: false);
    }

    private void OnSelectCategory(CategoryChipViewModel? chip)
    {
        if (chip == null) return;
        _selectedCategoryId = chip.Id;
        foreach (var c in Categories)
            c.IsSelected = c.Id == chip.Id;
        // Clearing the search text refreshes the list only if the text was not already empty, so
        // the explicit refresh below covers that case.
        SearchMenu = "";
        RefreshVisibleMenus();
    }

    private bool IsSimpleMenuItem(MenuItem item)
    {
        // The category may not be found, and the result is then passed on as null to
        // CategoryNeedsAddons.
        var cat = _resource.Categories.FirstOrDefault(c => c.ResolvedId == item.CategoryId);
        return Services.OrderService.IsSimpleMenu(item, _options.MenuWithAddon,
            Services.OrderService.CategoryNeedsAddons(cat));
    }
}
