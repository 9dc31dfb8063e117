/*
 * Connects the main POS view model to online ordering: it sets up commands and timers, keeps the
 * badge counts the UI binds to, and turns fetched QR and pre-order drafts into local orders. QR
 * orders are fetched from the API, optionally reviewed in an inbox dialog, merged per table,
 * created as table or takeout orders, printed, and then reported done. Several sets track each
 * order number, which prevents duplicate creation: `_qrOrderKeys` holds numbers being created and
 * `_qrOrderApplied` records which were applied and printed. Printing waits on
 * `_initialTakeoutsLoaded`, so `LoadInitialTakeoutsAsync` must complete it. Timers started in
 * `InitOnlineActions` are stopped in `StopOnlineSoundTimers`.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    /// <summary>
    /// These ids are matched against `TabId` in `Tabs` and assigned to `SelectedTab`, so each must
    /// equal the id of the tab it names.
    /// </summary>
    private const int TakeoutTabId = 1;
    private const int ReservationTabId = 3;
    private const int PreOrderTabId = 4;
    private const int DeliveryTabId = 6;

    /// <summary>
    /// Dependent properties are raised only when `SetProperty` reports a real change, so badge
    /// visibility and badge text always update together.
    /// </summary>
    public int ReservationCount { get => _reservationCount; private set { if (SetProperty(ref _reservationCount, value)) { RaisePropertyChanged(nameof(ShowReservationBadge)); RaisePropertyChanged(nameof(ReservationCountText)); } } }
    public int QrOrderCount { get => _qrOrderCount; private set { if (SetProperty(ref _qrOrderCount, value)) { RaisePropertyChanged(nameof(ShowQrBadge)); RaisePropertyChanged(nameof(QrOrderCountText)); } } }
    /// <summary>
    /// Also raises `ErrorActionAlert`, because that flag derives from the same count.
    /// </summary>
    public int UnreadErrorCount { get => _unreadErrorCount; private set { if (SetProperty(ref _unreadErrorCount, value)) { RaisePropertyChanged(nameof(ShowErrorBadge)); RaisePropertyChanged(nameof(UnreadErrorCountText)); RaisePropertyChanged(nameof(ErrorActionAlert)); } } }
    public bool ShowPreOrderBadge => PreOrderCount > 0;
    public bool ShowReservationBadge => ReservationCount > 0;
    public bool ShowQrBadge => QrOrderCount > 0;
    public bool ShowErrorBadge => UnreadErrorCount > 0;
    public bool PreOrderActionAlert => PreOrderCount > 0;
    public bool ErrorActionAlert => UnreadErrorCount > 0;
    /// <summary>
    /// Invariant culture keeps badge digits the same whatever the machine's locale.
    /// </summary>
    public string PreOrderCountText => PreOrderCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string ReservationCountText => ReservationCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string QrOrderCountText => QrOrderCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string UnreadErrorCountText => UnreadErrorCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public RelayCommand ClearAllTablesCommand { get; private set; } = null!;
    public RelayCommand QuickTakeoutCommand { get; private set; } = null!;
    public RelayCommand PrintTakeoutQrCommand { get; private set; } = null!;
    public RelayCommand QuickDeliveryCommand { get; private set; } = null!;
    public RelayCommand OnlinePreOrdersCommand { get; private set; } = null!;
    public RelayCommand ReservationBadgeCommand { get; private set; } = null!;
    public RelayCommand QrOrdersCommand { get; private set; } = null!;
    public RelayCommand QrOrderListCommand { get; private set; } = null!;
    public RelayCommand SystemErrorsCommand { get; private set; } = null!;

    /// <summary>
    /// Builds the commands, subscribes the timer handlers, starts the timers the options allow, and
    /// then polls once immediately so badges are filled before the first tick.
    /// </summary>
    private void InitOnlineActions()
    {
        ClearAllTablesCommand = new RelayCommand(() => ClearAllTablesAsync());
        QuickTakeoutCommand = new RelayCommand(() => CreateTakeoutAsync());
        // The second delegate enables the command only on the takeout tab; `PrintTakeoutQrAsync`
        // repeats the check for callers that bypass the command.
        PrintTakeoutQrCommand = new RelayCommand(() => PrintTakeoutQrAsync(), () => IsTakeoutTab);
        QuickDeliveryCommand = new RelayCommand(() => CreateDeliveryTemplateAsync());
        OnlinePreOrdersCommand = new RelayCommand(() => PopupPreOrdersAsync());
        ReservationBadgeCommand = new RelayCommand(() => OnReservationBadge());
        QrOrdersCommand = new RelayCommand(() => PopupQrOrdersAsync(false));
        QrOrderListCommand = new RelayCommand(() => PopupQrOrderListAsync());
        SystemErrorsCommand = new RelayCommand(() => PopupSystemErrorsAsync());

        _printerService.ErrorLogged = error => { PersistSystemErrorAsync(error); };
        _onlineTimer.Tick += (_, _) => PollOnlineAsync();
        _preOrderTimer.Tick += (_, _) => RefreshPreOrderCountAsync();
        // Plays the error sound on every tick while unread errors exist, so the alarm repeats
        // until `PopupSystemErrorsAsync` resets the count.
        _printErrorSoundTimer.Tick += (_, _) => { if (UnreadErrorCount > 0) _audio.PlayPrintError(); };
        _reservationTimer.Tick += (_, _) => RefreshReservationAlarmAsync();
        _onlineTimer.Start();
        _printErrorSoundTimer.Start();
        if (_options.UsePreOrder) _preOrderTimer.Start();
        // The reservation alarm is refreshed right away as well as started, so its count does not
        // wait for the first tick.
        if (_options.UseReserve) { _reservationTimer.Start(); RefreshReservationAlarmAsync(); }
        RefreshErrorCountAsync(true);
        PollOnlineAsync();
        if (_options.UsePreOrder) RefreshPreOrderCountAsync();
        InitPreOrderDelivery();
    }

    /// <summary>
    /// Stops every timer but leaves their handlers attached, so restarting a timer resumes its work
    /// without subscribing again.
    /// </summary>
    private void StopOnlineSoundTimers()
    {
        _onlineTimer.Stop();
        _preOrderTimer.Stop();
        _printErrorSoundTimer.Stop();
        _reservationTimer.Stop();
        _deliveryTimer.Stop();
    }

    /// <summary>
    /// The count is cleared and the alarm confirmed even when no reservation tab exists.
    /// </summary>
    private void OnReservationBadge()
    {
        var reservationTab = Tabs.FirstOrDefault(t => t.TabId == ReservationTabId);
        if (reservationTab != null) OnSelectTab(reservationTab);
        _reservationAlarm.ConfirmSeen();
        ReservationCount = 0;
    }

    /// <summary>
    /// When the delivery tab is not in `Tabs`, the selection is set by id and `SyncTabs` rebuilds
    /// the tabs; in both paths a new delivery ticket is added afterwards.
    /// </summary>
    private async Task CreateDeliveryTemplateAsync()
    {
        if (!_options.UseDelivery) return;
        var tab = Tabs.FirstOrDefault(t => t.TabId == DeliveryTabId);
        if (tab != null) { OnSelectTab(tab); await LoadTicketsForTabAsync(); }
        else { SelectedTab = DeliveryTabId; SyncTabs(); }
        await AddNewTicketAsync("delivery", "", "", "inhouse");
    }

    /// <summary>
    /// Nothing is created or marked done unless the fetch succeeds and the dialog returns true. The
    /// drafts left in the dialog after cancellations are merged and created as pre-orders, and the
    /// server is then told the batch is done.
    /// </summary>
    private async Task PopupPreOrdersAsync()
    {
        var result = await _auth.Api.GetAsync("/OnlinePreOrder", _session.AccessToken);
        if (!result.Status) return;
        var drafts = OnlineOrderMapper.ParseList(result.Response).Select(OnlineOrderMapper.ToDraft).ToList();
        var vm = new OnlineInboxViewModel("Online Pre Orders", false, drafts, Floor.GetAllTables(),
            sn => CancelOnlineAsync("/OnlinePreOrder/cancel", sn));
        var owner = System.Windows.Application.Current?.MainWindow;
        if (DialogChrome.Show(new Views.OnlineInboxWindow(vm) { Owner = owner }) != true) return;
        var merged = OnlineOrderMapper.MergeQrOrders(vm.RemainingDrafts);
        foreach (var row in merged) await CreatePreOrderAsync(row);
        // When the pre-order tab is showing, it reloads and selects the first ticket only if none
        // is selected.
        if (SelectedTab == PreOrderTabId) { await LoadTicketsForTabAsync(); if (_selectedTicket == null && Tickets.Count > 0) OnSelectTicket(Tickets[0]); }
        // The done call sends an empty form, so the server is marked done for the whole batch
        // rather than for specific order numbers.
        await PutFormQuietAsync("/OnlinePreOrder/done", []);
        PreOrderCount = 0;
        await RefreshPreOrderOnlineAsync();
    }

    /// <summary>
    /// A failed fetch still opens the dialog, with an empty list. The dialog result is ignored, and
    /// no cancel callback is passed, only the IP-block callback.
    /// </summary>
    private async Task PopupQrOrderListAsync()
    {
        MoreMenuOpen = false;
        var recent = await _auth.Api.GetAsync("/OnlineOrder/recent", _session.AccessToken);
        var drafts = recent.Status
            ? OnlineOrderMapper.ParseList(recent.Response).Select(OnlineOrderMapper.ToDraft).ToList()
            : [];
        DialogChrome.Show(new OnlineInboxWindow(
            new OnlineInboxViewModel("QR Orders", true, drafts, Floor.GetAllTables(), null, true,
                BlockQrIpAsync)) { Owner = System.Windows.Application.Current?.MainWindow });
    }

    private async Task<bool> BlockQrIpAsync(string ip)
    {
        // A blank IP or the "-" placeholder is rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(ip) || ip == "-") return false;
        var ok = await PutFormQuietAsync("/OnlineOrder/block_ip",
            [new KeyValuePair<string, string>("p_ip", ip.Trim())]);
        if (ok) ShowNotice("IP blocked for 48 hours: " + ip);
        return ok;
    }

    /// <summary>
    /// With `isAuto` set, the dialog is skipped and every fetched row is processed; otherwise only
    /// the rows left in the dialog are processed. An empty fetch clears the badge, but a failed
    /// fetch leaves it unchanged.
    /// </summary>
    private async Task PopupQrOrdersAsync(bool isAuto)
    {
        var result = await _auth.Api.GetAsync("/OnlineOrder", _session.AccessToken);
        if (!result.Status) return;
        var rows = OnlineOrderMapper.ParseList(result.Response).Select(OnlineOrderMapper.ToDraft).ToList();
        if (rows.Count == 0) { QrOrderCount = 0; return; }
        IReadOnlyList<OnlineOrderDraft> selected = rows;
        if (!isAuto)
        {
            var vm = new OnlineInboxViewModel("Online Orders", true, rows, Floor.GetAllTables(),
                sn => CancelOnlineAsync("/OnlineOrder/cancel", sn));
            if (DialogChrome.Show(new OnlineInboxWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow }) != true) return;
            selected = vm.RemainingDrafts;
        }
        await ProcessQrOrdersAsync(selected);
        QrOrderCount = 0;
    }

    private async Task ProcessQrOrdersAsync(IReadOnlyList<OnlineOrderDraft> rows)
    {
        // Skips numbers already applied or already being created. Each new number is reserved in
        // `_qrOrderKeys` before any await, so an overlapping poll cannot create the same order
        // twice.
        var newRows = rows.Where(x => !_qrOrderApplied.Contains(x.Sn) && !_qrOrderKeys.Contains(x.Sn)).ToList();
        foreach (var r in newRows) _qrOrderKeys.Add(r.Sn);
        foreach (var row in OnlineOrderMapper.MergeQrOrders(newRows))
        {
            // Merged rows carry one table number, so every source number for that table is
            // collected. For example, numbers 10 and 11 on table 5 become one order with `sns` =
            // [10, 11].
            var sns = newRows.Where(x => x.TableNo == row.TableNo).Select(x => x.Sn).ToList();
            try
            {
                // On success the numbers are recorded as applied for that table. On failure or an
                // exception they are released, so a later fetch retries them.
                if (await CreateQrOrderAsync(row)) _qrOrderApplied.MarkApplied(sns, row.TableNo);
                else _qrOrderKeys.ExceptWith(sns);
            }
            catch (Exception ex) { _qrOrderKeys.ExceptWith(sns); AppLog.Error($"[QR] create failed sns={string.Join(",", sns)}: {ex.Message}"); }
        }
        // Printing starts without being awaited, so reporting done does not wait for the printer.
        PrintPendingQrOrdersAsync();
        // Only applied numbers are reported done, so failed rows stay on the server for the next
        // fetch.
        try { await PutQrOrdersDoneAsync(rows.Where(x => _qrOrderApplied.Contains(x.Sn)).ToList()); }
        catch (Exception ex) { AppLog.Error("[QR] done failed: " + ex.Message); }
    }

    private async Task PrintPendingQrOrdersAsync()
    {
        // A flag stops a second loop from starting while one is running. New pending tables are
        // still picked up because the running loop keeps calling `NextPendingTable`.
        if (_printingQrOrders) return;
        _printingQrOrders = true;
        try
        {
            // Waits for the first takeout load so that QR takeout cards exist before their orders
            // are looked up.
            await _initialTakeoutsLoaded.Task;
            while (_qrOrderApplied.NextPendingTable() is { } pending)
            {
                var (tableNo, sns) = pending;
                await PrintQrOrderForTableAsync(tableNo);
                // Printed is recorded after each attempt, even when the target was missing or
                // printing failed, because `PrintQrOrderForTableAsync` returns normally in both
                // cases.
                _qrOrderApplied.MarkPrinted(sns);
            }
        }
        finally { _printingQrOrders = false; }
    }

    private async Task PrintQrOrderForTableAsync(int tableNo)
    {
        var isTakeout = TakeoutQr.IsTakeoutQrTableNo(tableNo);
        var order = FindQrOrderTarget(tableNo);
        if (order == null) return;
        try
        {
            // `WaitAsync` bounds the wait by `QrOrderPrintTimeout`; a timeout throws and falls
            // into the catch, which logs the failure and shows a notice.
            await _print.PrintUpdatedOrderAsync(order, _resource.Items, _options, Branch, isTakeout ? EnumTab.Takeout : EnumTab.Table)
                .WaitAsync(QrOrderPrintTimeout);
        }
        catch (Exception ex)
        {
            AppLog.Error($"[PRINT] QR order tableNo={tableNo} orderId={order.Id}: {ex.Message}");
            ShowNotice("QR order print failed: " + order.RefName + ". Please check the printer.");
        }
    }

    private PosOrder? FindQrOrderTarget(int tableNo)
    {
        // Takeout QR numbers map to a takeout card named "QR" plus the ticket number, with an
        // ordinal name match; other numbers are resolved as logical table numbers. The method
        // returns null when no card, table, or order is found.
        if (TakeoutQr.IsTakeoutQrTableNo(tableNo))
        {
            var name = $"QR{TakeoutQr.TicketNo(tableNo)}";
            var takeoutCard = Takeouts.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
            return takeoutCard != null && _ordersByTakeout.TryGetValue(takeoutCard.Id, out var to) ? to : null;
        }
        var table = OnlineOrderMapper.FindTableByLogicalNo(Floor.GetAllTables(), tableNo);
        return table != null && _ordersByTable.TryGetValue(table.Id, out var o) ? o : null;
    }

    private async Task LoadInitialTakeoutsAsync()
    {
        // `finally` completes the signal even if loading throws, so printing is never left
        // waiting. `TrySetResult` tolerates repeated completion.
        try { await LoadTakeoutsAsync(); }
        finally { _initialTakeoutsLoaded.TrySetResult(); }
    }

    private async Task PopupSystemErrorsAsync()
    {
        var rows = await _local.GetTodayErrorsAsync();
        // Errors are marked read only when the dialog returns true.
        if (DialogChrome.Show(new SystemErrorsWindow(new SystemErrorsViewModel(rows))
            { Owner = System.Windows.Application.Current?.MainWindow }) == true)
        {
            await _local.MarkErrorsReadAsync();
            UnreadErrorCount = 0;
        }
    }

    /// <summary>
    /// Starts the print and discards the task, so callers do not wait for it.
    /// </summary>
    public void PrintTableQr(TableSlotViewModel slot) => _ = PrintTableQrAsync(slot);

    private async Task PrintTableQrAsync(TableSlotViewModel slot)
    {
        // Split or null slots get no QR.
        if (slot == null || slot.IsSplit) return;
        var lang = UiText.LoadSavedLang();
        // Picks the prompt from the saved language code: "ko", "cn", or English for anything else.
        var ask = lang == "ko" ? "큐알 프린트를 하시겠습니까?" : lang == "cn" ? "您确定要打印二维码吗" : "Are you sure you want to Print QR?";
        if (!ConfirmDialog.Ask(ask, "QR Print", "Yes", "No")) return;
        // The QR table number is parsed from `Name`, while `DisplayName` is only the printed
        // label.
        var tableNo = TableInfoModal.ParseQrTableNo(slot.Name);
        var qrUrl = TableInfoModal.BuildQrUrl(Branch.Sn, tableNo);
        await _printerService.PrintTableQrAsync(qrUrl, slot.DisplayName, _options);
    }

    private async Task PrintTakeoutQrAsync()
    {
        if (!IsTakeoutTab) return;
        // Each print draws the next daily number under the "takeoutQr" key.
        var ticketNo = _dailySeq.Issue("takeoutQr");
        var qrUrl = TakeoutQr.Url(Branch.Sn, ticketNo);
        await _printerService.PrintTakeoutQrAsync(qrUrl, ticketNo, _options);
        ShowNotice($"QR {ticketNo}");
    }

    private void WarnQrOrderNotApplied(OnlineOrderDraft row, string reason, string detail)
    {
        // `HashSet.Add` returns false for a pair already seen, so each order number and reason
        // pair warns only once.
        if (!_qrWarnedKeys.Add($"{row.Sn}|{reason}")) return;
        var msg = $"QR order #{row.Sn} T{row.TableNo}: {detail}";
        ShowNotice(msg);
        ErrorReporter.Post($"[QROrder] {reason} sns={row.Sn} {msg}");
    }

    private async Task<bool> CreateTakeoutQrOrderAsync(int ticketNo, IReadOnlyList<ExternalLine> lines, int? partySize)
    {
        // Ticket numbers of zero or below are rejected before any takeout is created.
        if (ticketNo <= 0) return false;
        var name = $"QR{ticketNo}";
        // Reusing the card named QR plus the ticket number makes repeated orders from one ticket
        // append to one takeout order.
        var existing = Takeouts.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
        if (existing == null)
        {
            var o = _orders.CreateOrder(0, name);
            o.Takeout = true;
            o.HasServiceCharge = 0;
            o.DailyId = ticketNo;
            var takeout = new PosTakeout { Name = "", Status = 0, Order = o };
            // The takeout is saved first with an empty name; `RefId` is then taken from its `Id`
            // and the named takeout is saved again.
            await _local.AddTakeoutAsync(takeout);
            takeout.Name = name;
            o.RefId = takeout.Id;
            o.RefName = name;
            await _local.UpdateTakeoutAsync(takeout);
            _ordersByTakeout[takeout.Id] = o;
            existing = new TakeoutCardViewModel(takeout);
            Takeouts.Add(existing);
            RaisePropertyChanged(nameof(HasTakeouts));
        }
        // Selecting the tab and card lets `GetCurrentOrder` return this order; otherwise the
        // card's own order is used.
        SelectedTab = TakeoutTabId; SyncTabs(); OnSelectTakeout(existing);
        var order = GetCurrentOrder(false) ?? existing.Takeout.Order;
        if (partySize != null) order.PartySize = partySize.Value;
        foreach (var line in lines)
        {
            var item = BuildExternalItem(line, true);
            // Lines that `BuildExternalItem` cannot turn into an item are skipped.
            if (item != null) order.Items.Add(item);
        }
        _orders.Recalc(order, Branch, _options, EnumTab.Takeout, _resource.Items);
        await PersistAsync(order);
        SyncTicketsFromTakeouts(); ApplyTakeoutSelection();
        return true;
    }

    private async Task<bool> CreateQrOrderAsync(OnlineOrderDraft row)
    {
        var lines = OnlineOrderMapper.ParseItems(row.ItemsJson);
        // A line counts as missing when no menu item's `ResolvedId` equals its `ItemId`; unnamed
        // lines are shown as "#" plus the id.
        var missing = lines.Where(l => _resource.Items.All(x => x.ResolvedId != l.ItemId))
            .Select(l => string.IsNullOrWhiteSpace(l.Name) ? $"#{l.ItemId}" : l.Name).ToList();
        // The order is rejected only when every line is missing. For example, 3 lines with 1
        // unknown raise a menu_partial warning and add the other 2, and an empty line list passes
        // with no items.
        if (lines.Count > 0 && missing.Count == lines.Count)
        {
            WarnQrOrderNotApplied(row, "menu_missing", "items not in POS menu: " + string.Join(", ", missing));
            return false;
        }
        if (missing.Count > 0) WarnQrOrderNotApplied(row, "menu_partial", "some items not in POS menu: " + string.Join(", ", missing));
        if (TakeoutQr.IsTakeoutQrTableNo(row.TableNo))
            return await CreateTakeoutQrOrderAsync(TakeoutQr.TicketNo(row.TableNo), lines, row.PartySize);
        var table = OnlineOrderMapper.FindTableByLogicalNo(Floor.GetAllTables(), row.TableNo);
        if (table == null) { WarnQrOrderNotApplied(row, "table_missing", $"table {row.TableNo} not found"); return false; }
        var order = GetOrCreateTableOrder(table);
        // Table QR orders always get service charge 1, while takeout QR orders get 0.
        order.HasServiceCharge = 1;
        if (row.PartySize != null) order.PartySize = row.PartySize.Value;
        foreach (var line in OnlineOrderMapper.ParseItems(row.ItemsJson))
        {
            var item = BuildExternalItem(line, false);
            if (item != null) order.Items.Add(item);
        }
        _orders.Recalc(order, Branch, _options, EnumTab.Table, _resource.Items);
        order.Updated = false;
        await PersistTableOrderIncomingAsync(table, order);
        // Re-applies the selection when the order's table is open, so the screen shows the newly
        // added items.
        if (Floor.SelectedTable?.TableId == table.Id) ApplyTableSelection(Floor.SelectTable(table.Id), false);
        return true;
    }
}
