/*
 * Handles the More-menu actions, the customer-facing bill display, cancellation of tables,
 * takeouts and tickets, and the reservation and queue screens. A full cancel runs through
 * CancelOrderAsync: it asks for staff and a reason, drops the print record, may print a kitchen
 * CANCEL slip, and snapshots the amount and items. It then hands off to the table, takeout or
 * ticket cancel path and posts a sales_cancel report in the background. The _ordersByTable,
 * _ordersByTicket and _ordersByTakeout caches and the _selectedTicket and _selectedTakeout
 * selections are updated alongside the local store so that in-memory state matches what was
 * deleted. The reservation screen builds a six-week grid first, then fills in monthly counts and
 * the selected day's rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    /// <summary>
    /// Closes the More menu first, so the menu is dismissed even when relayout is not allowed.
    /// </summary>
    private void OpenRelayout()
    {
        MoreMenuOpen = false;
        if (!CanRelayoutTables) return;
        var zoneId = Floor.SelectedZoneId;
        // With a single zone the floor shows zone 0 (every table), so the editor lays out zone 0
        // too.
        var zones = Floor.ShowZoneBar ? Floor.Zones.ToList() : [];
        // If the selected zone is not in the list, the editor opens on the first zone. When the
        // zone bar is hidden the list is empty, so the current zone id is kept as is.
        if (zones.Count > 0 && zones.All(z => z.Id != zoneId)) zoneId = zones[0].Id;
        var vm = new RelayoutViewModel(
            zoneId,
            Floor.GetAllTables().ToList(),
            null,
            Floor.LayoutMode,
            zones,
            Floor.GetLayouts().ToList());
        var win = new RelayoutWindow(vm) { Owner = Application.Current?.MainWindow };
        // Nothing is saved when the dialog is cancelled or the editor produced no layouts.
        if (DialogChrome.Show(win) != true || vm.SavedLayouts is null) return;
        var saved = vm.SavedLayouts.ToList();
        // Layouts are written to the store before the floor's in-memory layouts are replaced, so
        // both hold the same list.
        new LayoutStoreService().SaveLayouts(saved);
        Floor.ReplaceLayouts(saved);
        ShowNotice("Layout saved");
    }

    private void OpenOnlineMall()
    {
        MoreMenuOpen = false;
        var url = Branch.MallAutoLoginUrl;
        // A blank or whitespace URL only shows a notice and never reaches the shell.
        if (string.IsNullOrWhiteSpace(url)) { ShowNotice("Mall URL is empty"); return; }
        OpenUrl(url);
    }

    private void ToggleDualScreen()
    {
        MoreMenuOpen = false;
        // The stored setting changes first, so the display reattaches using the new value. The
        // label is raised afterwards because it is read from the store.
        DualScreenStore.Toggle();
        _customerDisplay.RefreshAttachment();
        RaisePropertyChanged(nameof(DualScreenLabel));
    }

    private void OnCustomerDisplayChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to IsBill matter here: they drive both the bound flag and whether the open
        // command is enabled.
        if (e.PropertyName != nameof(CustomerDisplayController.IsBill)) return;
        RaisePropertyChanged(nameof(CustomerBillOnDisplay));
        OpenCustomerDisplayCommand.RaiseCanExecuteChanged();
    }

    private void OpenCustomerDisplay()
    {
        // Works as a toggle: when a bill is already showing, the same command returns the display
        // to idle.
        if (CustomerBillOnDisplay)
        {
            _customerDisplay.ShowIdle();
            return;
        }

        var order = GetCurrentOrder(create: false);
        // Unsaved orders (Id 0 or less) and orders with no items are never shown to the customer.
        if (order is null || order.Id <= 0 || order.Items.Count == 0)
        {
            ShowNotice("There are no orders selected!!");
            return;
        }

        var billOrder = order;
        // For grouped tables the bill covers every table in the same group. OfType drops tables
        // with no order (null), and the branch service charge is applied to the combined order.
        if (IsTableTab && order.GroupId > 0)
        {
            var sources = Floor.GetAllTables()
                .Where(t => t.GroupId == order.GroupId)
                .Select(t => GetOrderForTable(t.Id))
                .OfType<PosOrder>()
                .ToList();
            billOrder = TableOps.CreateGroupOrder(order, sources, (decimal)Branch.ServiceCharge);
        }

        // The order is cloned so that merging items and renaming for display do not change the
        // live order.
        var snapshot = OrderJson.CloneOrder(billOrder);
        snapshot.Items = OrderDisplay.MergeItemsForDisplay(billOrder.Items);
        snapshot.RefName = GetDisplayName();
        _customerDisplay.ShowBill(snapshot, GetDisplayName());
    }

    private void UpdatePos()
    {
        MoreMenuOpen = false;
        // The update starts only after the user confirms.
        if (!ConfirmDialog.Ask(
                "Update POS now? The app will close, install the new version, and reopen.",
                "UPDATE POS")) return;
        _updates.StartManualUpdate();
    }

    private async Task ReloadFloorAsync()
    {
        // ConfigureAwait(true) resumes on the UI thread, which Floor needs because it is bound to
        // the view. Zones and layouts are passed back unchanged; only the table list is refreshed.
        var tables = await _local.GetTablesAsync().ConfigureAwait(true);
        Floor.ReplaceSource(
            tables.Select(r => r.Table).ToList(),
            Floor.Zones.ToList(),
            Floor.GetLayouts().ToList());
    }

    private static int FirstTableNo(string name)
    {
        // Joins every digit in the name: "T12-3" gives 123. A name with no digits, or with too
        // many digits to fit an int, falls back to 1.
        var digits = new string((name ?? "").Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : 1;
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the URL in the default handler. A failure is only
        // logged, so the caller never sees an exception.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Error(ex.ToString()); }
    }

    private async Task CancelSourceTableAfterMoveAsync(int tableId)
    {
        // The stored order is deleted only when it has been saved (Id above 0). The cache entry is
        // removed in every case.
        if (_ordersByTable.TryGetValue(tableId, out var order) && order.Id > 0)
        {
            await _local.DeleteOrderAsync(order.Id).ConfigureAwait(true);
            _print.RemoveLastOrder(order.Id);
        }

        _ordersByTable.Remove(tableId);
        var table = Floor.GetSourceTable(tableId);
        if (table is not null)
        {
            // Order link, status and group are reset and persisted. The floor tile is then zeroed
            // and an empty order is broadcast so other terminals clear the table too.
            table.OrderId = 0;
            table.Status = EnumTableStatus.None;
            table.GroupId = 0;
            await _local.UpdateTableMetaAsync(table).ConfigureAwait(true);
            Floor.ApplyOrderSnapshot(tableId, 0m, false, "", 0, 0);
            _posSync.BroadcastSyncTable(table, PosSyncMapper.CreateEmptyOrder(table));
        }
    }

    internal async Task ToggleTicketDeliveryAsync(TicketCardViewModel? card)
    {
        if (card is null || !card.CanToggleDelivery) return;
        // The flag is flipped on the card's order and then copied to the takeout record, the
        // ticket cache and the selected ticket, so every copy agrees. Unsaved orders are changed
        // in memory only.
        card.Ticket.Order.Delivery = !card.Ticket.Order.Delivery;
        if (card.Ticket.Order.Id > 0)
            await _local.UpdateOrderAsync(card.Ticket.Order).ConfigureAwait(true);

        var takeout = Takeouts.FirstOrDefault(x => x.Id == card.Id);
        if (takeout is not null)
        {
            takeout.Takeout.Order.Delivery = card.Ticket.Order.Delivery;
            await _local.UpdateTakeoutAsync(takeout.Takeout).ConfigureAwait(true);
            takeout.Refresh();
        }

        if (_ordersByTicket.TryGetValue((card.Kind, card.Id), out var cached))
            cached.Delivery = card.Ticket.Order.Delivery;
        if (_selectedTicket is not null && _selectedTicket.Id == card.Id && _selectedTicket.Kind == card.Kind)
            _selectedTicket.Order.Delivery = card.Ticket.Order.Delivery;

        card.Refresh();
        RefreshReceipt();
    }

    public async Task PersistTakeoutFieldsAsync(TicketCardViewModel card)
    {
        // Only takeout cards have these fields. A null phone or external id is stored as an empty
        // string.
        if (card.Kind != "takeout") return;
        var takeout = Takeouts.FirstOrDefault(x => x.Id == card.Id);
        if (takeout is null) return;
        takeout.Takeout.Phone = card.Phone ?? "";
        takeout.Takeout.ExternalOrderId = card.ExternalOrderId ?? "";
        await _local.UpdateTakeoutAsync(takeout.Takeout).ConfigureAwait(true);
        if (_selectedTicket is not null && _selectedTicket.Id == card.Id && _selectedTicket.Kind == card.Kind)
        {
            _selectedTicket.Phone = takeout.Takeout.Phone;
            _selectedTicket.ExternalOrderId = takeout.Takeout.ExternalOrderId;
        }
    }

    public async Task CancelSelectedTicketAsync()
    {
        // Takeouts are excluded here. When the full cancel rules apply, the staff/reason dialog
        // replaces the simple confirmation.
        if (_selectedTicket is null || _selectedTicket.Kind == "takeout") return;
        if (CanCancelOrder())
        {
            await CancelOrderAsync().ConfigureAwait(true);
            return;
        }

        if (!ConfirmDialog.Ask("Cancel this ticket?", "Cancel")) return;
        await CancelSelectedTicketCoreAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Shared cancel step with no prompts; both the simple confirm path and CancelOrderAsync end
    /// here.
    /// </summary>
    private async Task CancelSelectedTicketCoreAsync()
    {
        if (_selectedTicket is null || _selectedTicket.Kind == "takeout") return;
        if (_selectedTicket.OrderId > 0)
        {
            await _local.DeleteOrderAsync(_selectedTicket.OrderId).ConfigureAwait(true);
            _print.RemoveLastOrder(_selectedTicket.OrderId);
        }

        // Pre-orders that carry a server serial number are also deleted online.
        if (_selectedTicket.Kind == "preorder" && _selectedTicket.OrderSn > 0)
            await DeleteOnlinePreOrderAsync(_selectedTicket.OrderSn).ConfigureAwait(true);

        await _local.DeleteTicketAsync(_selectedTicket).ConfigureAwait(true);
        // Must run before the selection is cleared, because the cache key is built from the
        // selected ticket.
        _ordersByTicket.Remove((_selectedTicket.Kind, _selectedTicket.Id));
        _selectedTicket = null;
        await LoadTicketsForTabAsync().ConfigureAwait(true);
        ShowNotice("Cancelled");
    }

    private async Task CancelOrderAsync()
    {
        // Each guard below requires a selection that matches the current tab; without one, nothing
        // is prompted or cancelled.
        if (!CanCancelOrder()) return;
        if (IsTakeoutTab && _selectedTakeout is null) return;
        if (SelectedTab is EnumTab.Queue or EnumTab.PreOrder or EnumTab.Outstanding or EnumTab.Delivery
            && _selectedTicket is null) return;
        if (IsTableTab && Floor.SelectedTable is null) return;

        var staffs = await LoadOrderCancelStaffsAsync().ConfigureAwait(true);
        var window = new OrderCancelWindow(staffs);
        // The cancel stops unless the dialog is confirmed and the chosen person id passes
        // OrderCancelRules.CanSave.
        if (DialogChrome.Show(window) != true || !OrderCancelRules.CanSave(window.PersonId)) return;

        var order = GetCurrentOrder(create: false);
        if (order is not null)
            _print.RemoveLastOrder(order.Id);

        // The Queue tab never prints. Otherwise OrderCancelRules.SkipKitchenPrint decides from the
        // takeout tab, the delivery flag, the delivery-printout option and the reference name.
        if (order is not null
            && SelectedTab != EnumTab.Queue
            && !OrderCancelRules.SkipKitchenPrint(IsTakeoutTab, order.Delivery, _options.DeliveryPrintout, order.RefName))
        {
            // IsPrinting is reset in finally, so a failed print is logged and the cancel still
            // continues.
            IsPrinting = true;
            try
            {
                await _print.PrintsKitchenAsync(
                    order,
                    "CANCEL",
                    _resource.Items,
                    _options,
                    Branch,
                    SelectedTab).ConfigureAwait(true);
            }
            catch (Exception ex) { AppLog.Error("[Cancel] kitchen print: " + ex.Message); }
            finally { IsPrinting = false; }
        }

        // Amount and items are captured before the per-tab cancel deletes the order. An unsaved
        // order reports 0 and no items.
        var reportAmountDue = 0m;
        IReadOnlyList<PosOrderItem> reportItems = Array.Empty<PosOrderItem>();
        if (order is not null && order.Id > 0)
        {
            reportAmountDue = order.AmountDue;
            reportItems = order.Items.ToArray();
        }

        // The path is chosen by tab: tables go through the explicit IPosSyncHost cancel, takeouts
        // through their card, and any other selection through the ticket path.
        if (IsTableTab && Floor.SelectedTable is not null)
            await ((IPosSyncHost)this).CancelTableAsync(Floor.SelectedTable.TableId).ConfigureAwait(true);
        else if (IsTakeoutTab && _selectedTakeout is not null)
        {
            var card = Takeouts.FirstOrDefault(x => x.Id == _selectedTakeout.Id);
            if (card is not null) await CancelTakeoutCoreAsync(card).ConfigureAwait(true);
        }
        else if (_selectedTicket is not null)
            await CancelSelectedTicketCoreAsync().ConfigureAwait(true);

        // The report is sent after local deletion and does not block the UI.
        PostSalesCancel(window.PersonId, window.StaffName, window.Reason, reportAmountDue, reportItems);
    }

    private async Task<IReadOnlyList<OrderCancelStaff>> LoadOrderCancelStaffsAsync()
    {
        try
        {
            // Any failed response, non-array payload or exception gives an empty staff list for
            // the dialog. Only the first name is shown.
            var response = await _auth.Api.GetAsync("/Staff", _session.AccessToken).ConfigureAwait(true);
            if (!response.Status || response.Response.ValueKind != System.Text.Json.JsonValueKind.Array)
                return Array.Empty<OrderCancelStaff>();
            var staffs = System.Text.Json.JsonSerializer.Deserialize<List<PosStaff>>(
                             response.Response.GetRawText(),
                             JsonOptions.Default)
                         ?? new List<PosStaff>();
            return staffs
                .Select(s => new OrderCancelStaff { PersonId = s.PersonId, Name = s.FirstName })
                .ToList();
        }
        catch (Exception ex)
        {
            AppLog.Error("[Cancel] staff: " + ex.Message);
            return Array.Empty<OrderCancelStaff>();
        }
    }

    /// <summary>
    /// Trims the output to at most two decimals with a dot separator: 12.50 gives "12.5", 12.00
    /// gives "12", and 3.456 gives "3.46".
    /// </summary>
    private static string FormatPartialPrice(decimal price)
        => price.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private void ReportPartialCancel(PosOrder order, string text)
    {
        if (!ShouldNotifyDeduction(order)
            || string.IsNullOrWhiteSpace(text))
            return;
        // Fire-and-forget: the caller does not wait for the server, and errors are logged inside.
        _ = PostPartialCancelAsync(text);
    }

    private bool ShouldNotifyDeduction(PosOrder order)
    {
        // Requires the cancel-message option and a saved order with a creation time.
        if (!_options.CancelWithMessage || order is null || order.Id <= 0) return false;
        var created = (order.Created ?? "").Trim();
        if (created.Length == 0) return false;
        // Tries the exact "yyyy-MM-dd HH:mm:ss" format first, then a general invariant parse read
        // as local time. An unparsable value means no notification.
        if (!DateTime.TryParseExact(
                created,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var createdAt)
            && !DateTime.TryParse(
                created,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out createdAt))
            return false;
        // Only orders at least ten minutes old notify. An order created 12 minutes ago returns
        // true; one created 5 minutes ago returns false.
        return DateTime.Now - createdAt >= TimeSpan.FromMinutes(10);
    }

    private async Task PostPartialCancelAsync(string text)
    {
        try
        {
            // ConfigureAwait(false) is fine here because nothing after the await touches the UI.
            await _auth.Api.PostFormAsync(
                    "/Sales/sales_partial_cancel",
                    new[] { new KeyValuePair<string, string>("p_text", text) },
                    _session.AccessToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("[Cancel] sales_partial_cancel: " + ex.Message);
        }
    }

    private void PostSalesCancel(int personId, string name, string reason, decimal amountDue,
        IReadOnlyList<PosOrderItem> items)
        => _ = PostSalesCancelAsync(personId, name, reason, amountDue, items);

    private async Task PostSalesCancelAsync(int personId, string name, string reason, decimal amountDue,
        IReadOnlyList<PosOrderItem> items)
    {
        try
        {
            // Numbers use invariant culture so the server always receives a dot decimal separator.
            // Items are sent as serialized JSON, and null name or reason becomes an empty string.
            await _auth.Api.PostFormAsync(
                    "/Sales/sales_cancel",
                    new[]
                    {
                        new KeyValuePair<string, string>("p_person_id", personId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        new KeyValuePair<string, string>("p_name", name ?? ""),
                        new KeyValuePair<string, string>("p_reason", reason ?? ""),
                        new KeyValuePair<string, string>("p_amount_due", amountDue.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        new KeyValuePair<string, string>("p_items", OrderJson.SerializeItems(items)),
                    },
                    _session.AccessToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("[Cancel] sales_cancel: " + ex.Message);
        }
    }

    /// <summary>
    /// Any tab not listed, including the takeout tab, maps to "takeout".
    /// </summary>
    private static string TicketKindForTab(int tab) => tab switch
    {
        EnumTab.Outstanding => "outstanding",
        EnumTab.Delivery => "delivery",
        EnumTab.Queue => "queue",
        EnumTab.PreOrder => "preorder",
        _ => "takeout",
    };

    private Task RefreshCurrentTabAsync() => SelectedTab == EnumTab.Takeout ? LoadTakeoutsAsync() : LoadTicketsForTabAsync();

    private async Task RemoveEmptyTakeoutsAsync()
    {
        // An empty takeout is one whose order has zero items.
        var empty = Takeouts.Where(t => t.Takeout.Order.Items.Count == 0).ToList();
        if (empty.Count == 0)
        {
            ShowNotice("No empty takeout to remove");
            return;
        }

        if (!ConfirmDialog.Ask($"Delete {empty.Count} empty takeout(s) with no items?", "Takeout")) return;

        foreach (var card in empty)
        {
            // Each card removes its saved order and print record, then the takeout record, the
            // cache entry and the card. The selection is dropped if it pointed at that card.
            if (card.Takeout.OrderId > 0)
            {
                await _local.DeleteOrderAsync(card.Takeout.OrderId).ConfigureAwait(true);
                _print.RemoveLastOrder(card.Takeout.OrderId);
            }

            await _local.DeleteTakeoutAsync(card.Id).ConfigureAwait(true);
            _ordersByTakeout.Remove(card.Id);
            Takeouts.Remove(card);
            if (_selectedTakeout?.Id == card.Id) _selectedTakeout = null;
        }

        // If the selected takeout was removed, the first remaining one is selected; otherwise the
        // existing selection is reapplied to the new list.
        if (_selectedTakeout is null && Takeouts.Count > 0) OnSelectTakeout(Takeouts[0]);
        else ApplyTakeoutSelection();

        RaisePropertyChanged(nameof(HasTakeouts));
        SyncTicketsFromTakeouts();
    }

    private void OpenNewReservation()
    {
        // The screen reloads only when the editor reports a save.
        if (ReservationEditorWindow.ShowNew(
                new ReservationClient(_auth.Api, _session.AccessToken),
                PhoneOptionalReservation,
                _reservationSelected))
            _ = LoadReservationScreenAsync();
    }

    private void OpenEditReservation(ReservationRecord record)
    {
        if (ReservationEditorWindow.ShowEdit(
                new ReservationClient(_auth.Api, _session.AccessToken),
                PhoneOptionalReservation,
                record))
            _ = LoadReservationScreenAsync();
    }

    private bool PhoneOptionalReservation
        => BranchSn is 53 or 88;

    private void ShiftReservationMonth(int delta)
    {
        // If the selected day falls outside the new month, the selection moves to the new month
        // value so the highlighted day stays in view.
        _reservationMonth = _reservationMonth.AddMonths(delta);
        if (_reservationSelected.Year != _reservationMonth.Year
            || _reservationSelected.Month != _reservationMonth.Month)
            _reservationSelected = _reservationMonth;
        _ = LoadReservationScreenAsync();
    }

    private void OnSelectReservationDay(ReservationDayViewModel? day)
    {
        if (day is null) return;
        _reservationSelected = day.Date.Date;
        // Selection flags are updated in place, so the month grid is not rebuilt for a day click.
        foreach (var d in ReservationDays)
            d.IsSelected = d.Date.Date == _reservationSelected;
        _ = LoadReservationDayAsync();
    }

    private void OnSelectReservationRow(ReservationListRowViewModel? row)
    {
        if (row is null) return;
        OpenEditReservation(row.Record);
    }

    private async Task LoadReservationScreenAsync()
    {
        // Order matters: the grid must exist before counts can be written onto its days, and the
        // day rows load last.
        BuildReservationMonth();
        await LoadReservationMonthCountsAsync().ConfigureAwait(true);
        await LoadReservationDayAsync().ConfigureAwait(true);
    }

    private void BuildReservationMonth()
    {
        ReservationDays.Clear();
        var first = _reservationMonth;
        // The grid starts on Monday: padStart counts the days back from the 1st to Monday. A
        // Wednesday 1st gives 2 and a Sunday 1st gives 6.
        var padStart = first.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)first.DayOfWeek - 1;
        var gridStart = first.AddDays(-padStart);
        // 42 cells make six weeks. The worst case, 6 padding days plus 31 days, needs 37 cells, so
        // every month fits.
        for (var i = 0; i < 42; i++)
        {
            var date = gridStart.AddDays(i);
            ReservationDays.Add(new ReservationDayViewModel(
                date,
                date.Month != first.Month,
                date.Date == _reservationSelected.Date));
        }

        RaisePropertyChanged(nameof(ReservationTitle));
    }

    private async Task LoadReservationMonthCountsAsync()
    {
        try
        {
            var client = new ReservationClient(_auth.Api, _session.AccessToken);
            var map = await client.LoadMonthCountsAsync(_reservationMonth.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(true);
            foreach (var day in ReservationDays)
            {
                var key = day.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // Days missing from the server map, including padding days, show 0.
                day.Count = map.TryGetValue(key, out var c) ? c : 0;
            }
        }
        catch (Exception ex)
        {
            // A failure leaves the counts at whatever the freshly built grid set, and is only
            // logged.
            AppLog.Warn("[Reservation] month: " + ex.Message);
        }
    }

    private async Task LoadReservationDayAsync()
    {
        try
        {
            var client = new ReservationClient(_auth.Api, _session.AccessToken);
            var rows = await client.LoadDayAsync(_reservationSelected.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(true);
            // Rows are cleared only after a successful load. The catch clears them separately and
            // shows the error.
            ReservationRows.Clear();
            foreach (var row in rows)
                ReservationRows.Add(new ReservationListRowViewModel(row));
        }
        catch (Exception ex)
        {
            ReservationRows.Clear();
            ShowNotice(ex.Message);
            AppLog.Warn("[Reservation] day: " + ex.Message);
        }

        // Raised on both the success and failure paths so the empty-state bindings update.
        RaisePropertyChanged(nameof(HasReservationRows));
        RaisePropertyChanged(nameof(NoReservationRows));
    }

    private async Task LoadQueueAsync()
    {
        try
        {
            var response = await _auth.Api.GetAsync("/queue/listWaiting?limit=200", _session.AccessToken).ConfigureAwait(true);
            if (!response.Status)
            {
                // A failed response shows an empty list with the server error, or a default notice
                // when the error is blank.
                _queueAll = new List<QueueTicketRowViewModel>();
                ApplyQueueFilter();
                QueueNotice = string.IsNullOrWhiteSpace(response.Error) ? "No queue tickets" : response.Error;
                return;
            }

            var rows = ParseQueue(response.Response);
            // Called tickets come first, then waiting, then any other status, each ordered by Seq.
            // A called ticket with Seq 9 sorts before a waiting ticket with Seq 1.
            _queueAll = rows
                .OrderBy(r => r.Status == "called" ? 0 : r.Status == "waiting" ? 1 : 2)
                .ThenBy(r => r.Seq)
                .Select(ToQueueRow)
                .ToList();
            _queueWaiting = _queueAll.Count(r => r.Status == "waiting");
            _queueCalled = _queueAll.Count(r => r.Status == "called");
            QueueNotice = "";
            ApplyQueueFilter();
        }
        catch (Exception ex)
        {
            QueueNotice = ex.Message;
            AppLog.Warn("[Queue] list: " + ex.Message);
            _queueAll = new List<QueueTicketRowViewModel>();
            ApplyQueueFilter();
        }
    }

    private async Task CallNextQueueAsync()
    {
        try
        {
            // Posts an empty form; the server chooses the next ticket.
            var response = await _auth.Api.PostFormAsync("/queue/callNext", System.Array.Empty<KeyValuePair<string, string>>(), _session.AccessToken).ConfigureAwait(true);
            if (!response.Status)
            {
                var err = (response.Error ?? "").ToLowerInvariant();
                // The "no_waiting" error is matched case-insensitively; any other error shows a
                // generic failure.
                ShowNotice(err == "no_waiting" ? "No waiting" : "Call failed");
                return;
            }

            ShowNotice("CALL");
            // On success the queue reloads to show the new called status.
            await LoadQueueAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowNotice(ex.Message);
        }
    }
}
