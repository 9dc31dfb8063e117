using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;
using AppLog = PellaVex.Helpers.AppLog;

namespace PellaVex.ViewModels
{
    public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
    {
        private void RecalcCurrent(PosOrder order)
        {
            _orders.Recalc(order, Branch, _options, SelectedTab,
                _resource.Items);
            // MarkUpdated survives the per-tap recalc.
            order.Updated = true;
            _menuPanelOpen = true;
            RefreshGroupAmountDue(order);
            if (IsTableTab)
            {
                var tid = Floor.SelectedTable?.TableId ?? order.RefId;
                Floor.ApplyOrderSnapshot(
                    tid,
                    TableOps.PayAmountDue(order),
                    order.Items.Count > 0,
                    order.Created,
                    order.Id,
                    order.DailyId);
            }
            else if (IsTakeoutTab)
            {
                RefreshTakeoutCards();
            }
            RefreshReceipt();
            RaiseOrderState();
            PayCashCommand.RaiseCanExecuteChanged();
            PayCardCommand.RaiseCanExecuteChanged();
            PayEPayCommand.RaiseCanExecuteChanged();
            PayPrepaidCommand.RaiseCanExecuteChanged();
        }

        // ========== ORDER / RESET ==========
        private bool CanConfirmOrder() => CanOrder;

        private async Task ConfirmOrderAsync()
        {
            // This guard stops a second tap from saving and printing the same order twice while
            // the first confirm is still awaiting the save or the print.
            if (_confirmingOrder)
            {
                return;
            }

            var order = GetCurrentOrder(false);
            if (order == null || !order.Updated)
            {
                return;
            }
            if (order.Items.Count <= 0)
            {
                ShowNotice("There is no items!");
                return;
            }
            // The discount is checked against the amount due with the delivery fee taken out. For
            // example, with 30.00 due including a 5.00 fee, the limit is 25.00, so a discount of
            // 25.00 or more is refused.
            var grand = DeliveryFee.AmountDueExcludingFee(
                order.AmountDue, order.Items);
            // When the amount due is zero or less, the discount check is skipped entirely.
            if (grand > 0m && order.AmountDis >= grand)
            {
                ShowNotice("The discount price is higher than the price.");
                return;
            }

            // The order is still unprinted here. Check the printers first
            // and warn before continuing, so nobody orders a kitchen slip
            // that has nowhere to go.
            if (PrinterHealth.HasOffline)
            {
                var lang = UiText.LoadSavedLang();
                var proceed = ConfirmDialog.Ask(
                    UiText.T(lang, "PRINTER_HEALTH.orderWarningBody"),
                    UiText.T(lang, "PRINTER_HEALTH.orderWarningTitle"),
                    UiText.T(lang, "PRINTER_HEALTH.continue"),
                    UiText.T(lang, "PRINTER_HEALTH.cancel"));
                if (!proceed)
                {
                    return;
                }
            }

            // This is captured before saving because a first save gives the order an id. Reading
            // Id afterwards would always show "Updated" instead of "Ordered".
            var wasExisting = order.Id > 0;
            _confirmingOrder = true;
            IsPrinting = true;
            ConfirmOrderCommand.RaiseCanExecuteChanged();
            RaiseOrderState();
            try
            {
                // Saved first, then the slip is printed.
                order.Updated = false;
                // This runs before PersistAsync so that the line assignment goes into the saved
                // row and the slip prints with the same lines.
                OrderService.SetOrderItemLine(order);
                if (!await PersistAsync(order).ConfigureAwait(true))
                {
                    order.Updated = true;
                    ShowNotice("Save failed");
                    return;
                }

                // The save can replace the current order object, so the lookup is done again and
                // the fresh instance is used for the broadcast and the print.
                var latest = GetCurrentOrder(false) ?? order;
                if (!latest.Takeout)
                {
                    // DINE-IN ONLY: push this order onto the LAN so
                    // every running client updates its amount / hold
                    // mark. Takeout is never broadcast (product rule).
                    var sourceTable = Floor.GetSourceTable(latest.RefId)
                                      ?? Floor.SelectedTable?.Table;
                    if (sourceTable != null)
                    {
                        _posSync.BroadcastSyncTable(sourceTable, latest);
                    }
                }

                await _print.PrintUpdatedOrderAsync(
                    latest, _resource.Items, _options, Branch,
                    SelectedTab, BuildOrderSlipExtra(latest)).ConfigureAwait(true);
                // Cleared a second time after printing, in case the save path or the print marked
                // the order as updated again.
                latest.Updated = false;
                _menuPanelOpen = false;
                RefreshReceipt();
                RaiseOrderState();
                PayCashCommand.RaiseCanExecuteChanged();
                PayCardCommand.RaiseCanExecuteChanged();
                PayEPayCommand.RaiseCanExecuteChanged();
                PayPrepaidCommand.RaiseCanExecuteChanged();
                ShowNotice(wasExisting ? "Updated" : "Ordered");
                CompactOrderCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                // The order itself is kept; only the failure is reported.
                AppLog.Error("[PRINT] confirm order (order kept): " + ex.Message);
                ShowNotice(ex.Message);
            }
            finally
            {
                IsPrinting = false;
                _confirmingOrder = false;
                ConfirmOrderCommand.RaiseCanExecuteChanged();
                RaiseOrderState();
            }
        }

        // Drops only the not-yet-confirmed (Line == 0) lines of the open
        // order and recalcs it. The C# analogue of the web front's
        // discardUnconfirmedIfMenuOpen: when the cashier moves off an order
        // whose pending edit was never confirmed, that edit is thrown away
        // so it can never leak into a later Add Order of the same table.
        private void DiscardUnconfirmed()
        {
            var order = GetCurrentOrder(false);
            if (order == null)
            {
                return;
            }
            // Lines with Line == 0 are the ones never confirmed. Confirmed lines already carry a
            // non-zero line number and are kept.
            order.Items.RemoveAll(x => x.Line == 0);
            order.Updated = false;
            _menuPanelOpen = false;
            _orders.Recalc(order, Branch, _options, SelectedTab, _resource.Items);
            // Recalc marks the order Updated as part of normal pricing; it
            // is not a real pending edit when nothing unsaved remains, and
            // leaving it set would re-arm the next order-screen entry.
            order.Updated = false;
            // An order that never got an id and now has no items is dropped from the table cache,
            // so the table shows as free rather than holding an empty order.
            if (order.Items.Count == 0 && order.Id <= 0)
            {
                _ordersByTable.Remove(order.RefId);
            }
            // Unlike RecalcCurrent, this snapshot passes the raw AmountDue instead of
            // TableOps.PayAmountDue.
            var tid = Floor.SelectedTable?.TableId ?? order.RefId;
            Floor.ApplyOrderSnapshot(tid, order.AmountDue, order.Items.Count > 0,
                order.Created, order.Id, order.DailyId);
            RefreshReceipt();
            RaiseOrderState();
            PayCashCommand.RaiseCanExecuteChanged();
            PayCardCommand.RaiseCanExecuteChanged();
            PayEPayCommand.RaiseCanExecuteChanged();
            PayPrepaidCommand.RaiseCanExecuteChanged();
        }

        private void RaiseOrderState()
        {
            RaisePropertyChanged(nameof(CanOrder));
            RaisePropertyChanged(nameof(IsExistingOrder));
            RaisePropertyChanged(nameof(OrderItemCount));
            RaisePropertyChanged(nameof(NewOrderCount));
            RaisePropertyChanged(nameof(OrderButtonText));
            RaisePropertyChanged(nameof(MenuOrderButtonText));
            RaisePropertyChanged(nameof(ShowMenuPanel));
            RaisePropertyChanged(nameof(SubReceiptTitle));
            RaisePropertyChanged(nameof(SubReceiptOrderId));
            RaisePropertyChanged(nameof(HasUnconfirmedLines));
            RaisePropertyChanged(nameof(IsDiscountPercent));
            RaisePropertyChanged(nameof(IsDiscountCash));
            RaisePropertyChanged(nameof(DiscountValueText));
            ConfirmOrderCommand.RaiseCanExecuteChanged();
            CancelOrderCommand.RaiseCanExecuteChanged();
            PayCashCommand.RaiseCanExecuteChanged();
            PayCardCommand.RaiseCanExecuteChanged();
            PayEPayCommand.RaiseCanExecuteChanged();
            PayCashCardCommand.RaiseCanExecuteChanged();
            PayPrepaidCommand.RaiseCanExecuteChanged();
            OpenCustomerDisplayCommand.RaiseCanExecuteChanged();
        }

        // ========== MORE ACTIONS ==========
        // Opens the cash-drawer kick. When "open cash drawer with
        // password" is on, the cashier is asked for the owner password
        // and the drawer only opens on a match.
        private async Task OpenCashDrawerAsync()
        {
            MoreMenuOpen = false;
            try
            {
                if (_options.CashDrawerWithPassword)
                {
                    var prompt = new TextPromptWindow(
                        "Open Cash Drawer", "Password", "", true)
                    {
                        Owner = Application.Current?.MainWindow,
                    };
                    // A null result from the dialog counts as cancelled, the same as false.
                    if (!DialogChrome.Show(prompt) ?? true)
                    {
                        return; // cancelled
                    }
                    // A missing result is compared as an empty string, so closing the prompt
                    // without typing simply fails the match.
                    if (!PosPassword.Matches(prompt.Result ?? "",
                            Branch.Pospw, null))
                    {
                        ShowNotice("Invalid Password");
                        return;
                    }
                }
                await _print.OpenCashDrawerAsync().ConfigureAwait(true);
                ShowNotice("Cash drawer");
            }
            catch (Exception ex)
            {
                // The printer may be unreachable; the notice is best-effort.
                AppLog.Warn("[PRINT] drawer: " + ex.Message);
            }
        }

        // Where this order's slip should print. Null = no override
        // (branch printer). Takeout / delivery / unsaved → null.
        private OrderSlipTargets? ResolveOrderSlipZoneTargets(
            PosOrder order, PosTable? table)
        {
            // Returns null, meaning the branch printer is used, when zone routing is switched off
            // or not configured.
            var cfg = _options.OrderSlipByZone;
            if (order == null || cfg == null || !cfg.Enabled)
            {
                return null;
            }
            if (table == null)
            {
                // Only dine-in tables carry a zone. Takeout / delivery
                // and unsaved orders print on the branch printer; so do
                // orders that are not the live order of their table.
                if (order.Takeout || order.Delivery || order.Id <= 0 ||
                    order.RefId <= 0)
                {
                    return null;
                }
                // Only the order currently cached for its table gets zone routing. A stale or
                // replaced instance with a different id falls back to the branch printer.
                if (!_ordersByTable.TryGetValue(order.RefId, out var live) ||
                    live == null || live.Id != order.Id)
                {
                    return null;
                }
                table = Floor.GetSourceTable(order.RefId);
            }
            if (table == null)
            {
                return null;
            }
            var printer = OrderSlipZone.ResolvePrinter(
                cfg, Floor.Zones.ToList(), Floor.GetAllTables(), table.ZoneId);
            return OrderSlipZone.ToTargets(printer);
        }

        private void OpenPrinterSettings()
        {
            MoreMenuOpen = false;
            var printerVm = new PrinterSettingsViewModel(_printerStore,
                _printerService, _posSync.Server, _audio);
            printerVm.AttachOrderSlipByZone(_optionService, _options,
                Floor.Zones.ToList(), Floor.GetAllTables().ToList());
            var settings = new PrinterSettingsWindow(printerVm);
            if (Application.Current?.MainWindow != null)
            {
                settings.Owner = Application.Current.MainWindow;
            }
            DialogChrome.Show(settings);
            // Editing printers can change the colour dots straight away.
            RefreshPrinterHealth();
        }

        // The shared LAN probe finished a round somewhere. Recompute
        // here too, on the UI thread: the probe's changed event only
        // fires for hosts whose verdict actually flipped.
        private void OnLanProbeStatusChanged(string host)
        {
            // With no application dispatcher, or when already on the UI thread, the refresh runs
            // right away. Otherwise it is posted, so the probe callback never touches the UI from
            // its own thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                RefreshPrinterHealth();
                return;
            }
            dispatcher.BeginInvoke(new Action(RefreshPrinterHealth));
        }

        // The cashier's printer check – one red LED when something won't
        // print.
        private void RefreshPrinterHealth()
        {
            PrinterHealth.Apply(_printerService.Printers, _printerService.GetLanProbeStatus);
        }

        // Opens the sales-list / refund window.
        private void OpenSalesList()
        {
            MoreMenuOpen = false;
            // A new cancel service and view model are built on every open, so the window always
            // starts from the current repositories and branch.
            var cancelService = new SaleCancelService(_saleRepo, _local, _saleTransport);
            var salesVm = new SalesListViewModel(_saleRepo, _local, cancelService,
                _saleTransport, _auth.Api, _print, _session, this, Branch, _options);
            var window = new SalesListWindow(salesVm);
            if (Application.Current?.MainWindow is { } owner)
            {
                window.Owner = owner;
            }
            DialogChrome.Show(window);
        }

        // Reprint last receipt — the UI half; the printing logic is in
        // the print service.
        private async Task ReprintLastAsync()
        {
            MoreMenuOpen = false;
            try
            {
                await _print.ReprintLastAsync(_options, Branch).ConfigureAwait(true);
                ShowNotice("Reprint sent");
            }
            catch (Exception ex)
            {
                AppLog.Error("[PRINT] reprint: " + ex.Message);
                ShowNotice(ex.Message);
            }
        }

        /// <summary>Saves the order where it belongs; false when the save threw.</summary>
        private async Task<bool> PersistAsync(PosOrder order)
        {
            // Saves are done one at a time. Without the lock, two overlapping confirms or edits
            // could write the same row at once, and a new order could get two daily ids.
            await _saveLock.WaitAsync().ConfigureAwait(true);
            try
            {
                // Routing goes by the tab, not by order.Takeout:
                // an unconfirmed head sale's first SaveTicketOrderAsync
                // flips Takeout = true (the table queue looks it up by
                // that flag) and blanked DailyId → head sales were saved
                // back into the table queue.
                if (IsTicketTab && !IsTakeoutTab && SelectedTab != EnumTab.Reservation &&
                    _selectedTicket != null)
                {
                    var ticketOrder = GetCurrentOrder(false) ?? order;
                    // Only "outstanding" tickets are not takeout. "delivery" tickets are both
                    // Takeout and Delivery.
                    ticketOrder.Takeout = _selectedTicket.Kind != "outstanding";
                    ticketOrder.Delivery = _selectedTicket.Kind == "delivery";
                    // The created time is stamped only on the first save of an order that has
                    // items. Later saves keep the original time.
                    if (ticketOrder.Id <= 0 && ticketOrder.Items.Count > 0)
                    {
                        ticketOrder.Created = DateTime.Now.ToString(
                            "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (ticketOrder.Id <= 0 && ticketOrder.DailyId <= 0)
                    {
                        // The daily number is issued only once, for an unsaved order that has none
                        // yet, so saving again never uses up another sequence number.
                        ticketOrder.DailyId = _dailySeq.Issue(TicketKindForTab(SelectedTab));
                    }
                    await _local.SaveTicketOrderAsync(_selectedTicket, ticketOrder).ConfigureAwait(true);
                    _selectedTicket.Order = ticketOrder;
                    foreach (var card in Tickets.Where(x => x.Id == _selectedTicket.Id))
                    {
                        card.Refresh();
                    }
                    return true;
                }
                if (order.Takeout || IsTakeoutTab)
                {
                    var takeout = _selectedTakeout;
                    if (takeout == null)
                    {
                        var card = Takeouts.FirstOrDefault(x => x.Id == order.RefId);
                        takeout = card?.Takeout;
                    }
                    // If there is no takeout row to attach the order to, the save is skipped
                    // without any notice.
                    if (takeout == null)
                    {
                        return true;
                    }
                    var takeoutOrder = GetCurrentOrder(false) ?? order;
                    takeoutOrder.Takeout = true;
                    if (takeoutOrder.Id <= 0 && takeoutOrder.Items.Count > 0)
                    {
                        takeoutOrder.Created = DateTime.Now.ToString(
                            "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (takeoutOrder.Id <= 0 && takeoutOrder.DailyId <= 0)
                    {
                        takeoutOrder.DailyId = _dailySeq.Issue("takeout");
                    }

                    await _local.SaveTakeoutOrderAsync(takeout, takeoutOrder).ConfigureAwait(true);
                    takeout.Order = takeoutOrder;
                    RefreshTakeoutCards();
                    return true;
                }
                var sourceTable = Floor.GetSourceTable(order.RefId);
                if (sourceTable == null)
                {
                    sourceTable = Floor.SelectedTable?.Table;
                }
                // If no table can be found, either by the order's RefId or by the current
                // selection, nothing is saved.
                if (sourceTable == null)
                {
                    return true;
                }
                var tableOrder = GetCurrentOrder(false) ?? order;
                if (tableOrder.Id <= 0 && tableOrder.Items.Count > 0)
                {
                    tableOrder.Created = DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                await _local.SaveTableOrderAsync(sourceTable, tableOrder).ConfigureAwait(true);
                // Once the save leaves no items, the table's cache entry is removed so the next
                // lookup starts a new order.
                if (tableOrder.Items.Count == 0)
                {
                    _ordersByTable.Remove(sourceTable.Id);
                }
                Floor.ApplyOrderSnapshot(sourceTable.Id, tableOrder.AmountDue,
                    tableOrder.Items.Count > 0, tableOrder.Created, tableOrder.Id, tableOrder.DailyId);
                // A table with no items reports 0. Otherwise the rounded amount due is reported.
                ReportTableStatus(sourceTable.Id,
                    tableOrder.Items.Count == 0 ? 0m : tableOrder.AmountDue);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("[DB] Persist failed: " + ex.Message);
                return false;
            }
            finally
            {
                _saveLock.Release();
            }
        }

        // Report this table's current amount to the server's table
        // status. Fire-and-forget: a missed report self-heals on the
        // next save, and on app start the full-floor SyncTablesStatus
        // catches any change made while the POS was closed.
        private void ReportTableStatus(int tableId, decimal amountDue)
        {
            // Table ids of zero or less are never reported.
            if (tableId <= 0)
            {
                return;
            }
            var rounded = OrderCalc.GetRoundedDue(amountDue);
            // The task is discarded on purpose. ReportTableStatusAsync catches its own exceptions,
            // so nothing is left unobserved.
            _ = ReportTableStatusAsync(tableId, rounded);
        }

        private async Task ReportTableStatusAsync(int tableId, decimal rounded)
        {
            var token = _session.AccessToken;
            // Without a session token nothing is sent. The next save or the start-up sync fills in
            // the gap.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            try
            {
                var fields = new List<KeyValuePair<string, string>>
                {
                    new("p_table_id", tableId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new("p_amount_due", rounded.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
                };
                var resp = await _auth.Api.PostFormAsync("/TablesStatus/", fields, token)
                    .ConfigureAwait(false);
                if (!resp.Status)
                {
                    AppLog.Warn($"[TablesStatus] table={tableId} amount={rounded:0.00} {resp.Error}");
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[TablesStatus] table={tableId} {ex.Message}");
            }
        }

        // Bulk-reconcile every table of the floor in one TablesStatus/sync
        // call: rows written while the POS had no network carry stale
        // remote totals. Fire-and-forget — a failed sync just leaves
        // things as they were.
        private async Task SyncTablesStatusAsync()
        {
            var token = _session.AccessToken;
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            try
            {
                // Rows are built from the floor's cached AmountDue values, not from the saved
                // orders, and are not rounded here.
                var rows = Floor.GetAllTables()
                    .Where(t => t.Id > 0)
                    .Select(t => new { p_table_id = t.Id, p_amount_due = t.AmountDue })
                    .ToList();
                // An empty floor does not send a request.
                if (rows.Count == 0)
                {
                    return;
                }
                var fields = new List<KeyValuePair<string, string>>
                {
                    new("p_data", System.Text.Json.JsonSerializer.Serialize(rows)),
                };
                var resp = await _auth.Api.PostFormAsync("/TablesStatus/sync", fields, token)
                    .ConfigureAwait(false);
                if (!resp.Status)
                {
                    AppLog.Warn("[TablesStatus] sync failed: " + resp.Error);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("[TablesStatus] sync " + ex.Message);
            }
        }

        // ========== RECEIPT TOTALS ==========
        private void RefreshReceipt()
        {
            ReceiptLines.Clear();
            var order = GetCurrentOrder(create: false);
            // With no order or no items, every total shows zero and the line list stays empty.
            if (order == null || order.Items.Count == 0)
            {
                HasReceiptItems = false;
                SubtotalText = Money.FormatRm(0m);
                DiscountText = Money.FormatRm(0m);
                SstText = Money.FormatRm(0m);
                ServiceChargeText = Money.FormatRm(0m);
                TotalText = Money.FormatRm(0m);
                RoundedTotalText = Money.FormatRm(0m);
                RaiseReceiptTotals();
                return;
            }
            foreach (var item in OrderDisplay.WithTakeawayLast(order.Items))
            {
                ReceiptLines.Add(new ReceiptLineViewModel(item));
            }
            HasReceiptItems = true;
            SubtotalText = Money.FormatRm(order.AmountSubtotal);
            DiscountText = Money.FormatRm(order.AmountDis);
            SstText = Money.FormatRm(order.AmountTax);
            ServiceChargeText = Money.FormatRm(order.AmountServiceCharge);
            // The totals shown use PayAmountDue, the same figure sent in the table snapshot from
            // RecalcCurrent, so the receipt and the floor card agree.
            var displayTotal = TableOps.PayAmountDue(order);
            TotalText = Money.FormatRm(displayTotal);
            RoundedTotalText = Money.FormatRm(OrderCalc.GetRoundedDue(displayTotal));
            RaiseReceiptTotals();
        }

        // Keeps the screen segment and the menu-panel flag agreeing while
        // an order is open.
        private void SyncMenuPanelFromSegment()
        {
            // The menu panel stays open only in the add-menu segment while the order has an
            // unconfirmed edit.
            _menuPanelOpen = IsAddMenuSegment && GetCurrentOrder(create: false)?.Updated == true;
        }

        private void HideMenuPanel()
        {
            _menuPanelOpen = false;
            RaisePropertyChanged(nameof(ShowMenuPanel));
        }

        // ========== RECEIPT LIST FOLD ==========
        // Whole-list toggle from the countbox pill: the item list folds
        // away and back.
        private void ToggleReceiptItems()
        {
            ShowReceiptItems = !ShowReceiptItems;
        }

        // A newly selected table / takeout / ticket starts with its item
        // list folded; re-selecting the same one keeps its current state.
        private void FoldReceiptItems(string kind, int refId)
        {
            // The key joins the kind and the id, so a takeout and a table that share a numeric id
            // are still treated as different selections.
            var key = kind + ":" + refId;
            if (_receiptItemsKey == key)
            {
                return;
            }
            _receiptItemsKey = key;
            ShowReceiptItems = false;
        }

        private void RaiseReceiptTotals()
        {
            RaisePropertyChanged(nameof(HasReceiptItems));
            RaisePropertyChanged(nameof(OrderItemCount));
            ToggleReceiptItemsCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(SubtotalText));
            RaisePropertyChanged(nameof(DiscountText));
            RaisePropertyChanged(nameof(SstText));
            RaisePropertyChanged(nameof(ServiceChargeText));
            RaisePropertyChanged(nameof(TotalText));
            RaisePropertyChanged(nameof(RoundedTotalText));
            RaisePropertyChanged(nameof(IsDiscountPercent));
            RaisePropertyChanged(nameof(IsDiscountCash));
            RaisePropertyChanged(nameof(DiscountValueText));
            RaisePropertyChanged(nameof(HasUnconfirmedLines));
        }

        // ========== TAKEOUT ==========
        private async Task LoadTakeoutsAsync()
        {
            try
            {
                var takeouts = await _local.GetTakeoutsAsync().ConfigureAwait(true);
                Takeouts.Clear();
                _ordersByTakeout.Clear();
                foreach (var t in takeouts)
                {
                    // Only takeouts that already have a saved order are cached. Unsaved ones get
                    // their order resolved later.
                    if (t.Order.Id > 0)
                    {
                        _ordersByTakeout[t.Id] = t.Order;
                    }
                    Takeouts.Add(new TakeoutCardViewModel(t));
                }
                RaisePropertyChanged(nameof(HasTakeouts));

                // A refresh rebuilds every card but knows nothing about
                // the cashier's current pick. Re-resolve the selection by
                // id first, the same lookup PersistAsync uses.
                if (_selectedTakeout != null)
                {
                    // The selection has to point at the new row object. Otherwise later saves
                    // would write to a takeout instance that is no longer on screen.
                    var cur = Takeouts.FirstOrDefault(x => x.Id == _selectedTakeout.Id);
                    if (cur != null)
                    {
                        _selectedTakeout = cur.Takeout;
                    }
                }
                SyncTicketsFromTakeouts();
                if (_selectedTakeout != null)
                {
                    ApplyTakeoutSelection();
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("[DB] takeouts load: " + ex.Message);
            }
        }

        private async Task CreateTakeoutAsync()
        {
            MoreMenuOpen = false;
            // Issuing the number here uses up a takeout daily number for the name even if the
            // takeout never gets an order.
            var seq = _dailySeq.Issue("takeout");
            var name = $"TakeOut{seq}";
            var order = _orders.CreateOrder(0, name);
            // Fresh takeouts honour the branch's take-away
            // service-charge flag.
            order.Takeout = true;
            // A null flag counts as on. Only an explicit false turns the service charge off.
            order.HasServiceCharge = _options.TakeoutWithServiceCharge != false ? 1 : 0;

            // The new row's id only exists after the INSERT, so the name
            // and the order's reference are set afterwards and written
            // back with an UPDATE.
            var takeout = new PosTakeout
            {
                Name = "",
                Status = 0,
                Order = order,
            };
            // The row is inserted with an empty name and then updated once the id exists, as the
            // comment above explains.
            await _local.AddTakeoutAsync(takeout).ConfigureAwait(true);
            takeout.Name = name;
            order.RefId = takeout.Id;
            order.RefName = takeout.Name;
            await _local.UpdateTakeoutAsync(takeout).ConfigureAwait(true);
            _ordersByTakeout[takeout.Id] = order;
            var card = new TakeoutCardViewModel(takeout);
            Takeouts.Add(card);
            RaisePropertyChanged(nameof(HasTakeouts));
            _selectedTakeout = takeout;
            SelectedTab = EnumTab.Takeout;
            SyncTabs();
            // OnSelectTakeout already ends with ApplyTakeoutSelection. The call below it runs
            // again after SyncTicketsFromTakeouts, so the ticket cards show the new selection.
            OnSelectTakeout(card);
            SyncTicketsFromTakeouts();
            ApplyTakeoutSelection();
            ReceiptOrMenu = 1;
            ShowNotice(takeout.Name);
        }

        // Click on a TAKEOUT grid card.
        private void OnSelectTakeout(TakeoutCardViewModel card)
        {
            if (card == null)
            {
                return;
            }
            _selectedTakeout = card.Takeout;
            if (card.Takeout.Order.Id > 0)
            {
                // Keep the cached order object IN SYNC with the take-out row.
                // The row's Order is the single source of truth; overwrite
                // whenever present.
                _ordersByTakeout[card.Id] = card.Takeout.Order;
            }
            ApplyTakeoutSelection();
        }

        private void ApplyTakeoutSelection()
        {
            if (_selectedTakeout == null)
            {
                ReceiptTitle = "";
                FoldReceiptItems("takeout", 0);
                RefreshReceipt();
                return;
            }
            // A newly picked takeout starts with its item list folded.
            FoldReceiptItems("takeout", _selectedTakeout.Id);
            TakeoutCardViewModel.SelectOnly(Takeouts, _selectedTakeout);
            TicketCardViewModel.SelectOnly(Tickets, _selectedTakeout.Id, "takeout");
            ReceiptTitle = _selectedTakeout.Name;
            var order = GetCurrentOrder(create: false);
            if (order != null && order.DailyId > 0)
            {
                ReceiptTitle = $"{ReceiptTitle}  #{order.DailyId}";
            }
            RefreshReceipt();
            RaiseOrderState();
            PayCashCommand.RaiseCanExecuteChanged();
            PayCardCommand.RaiseCanExecuteChanged();
            PayEPayCommand.RaiseCanExecuteChanged();
            PayPrepaidCommand.RaiseCanExecuteChanged();
            // An order with items opens on the receipt view (0). An empty or missing order opens
            // on the menu view (1).
            ReceiptOrMenu = (order != null && order.Items.Count > 0) ? 0 : 1;
        }

        private void RefreshTakeoutCards()
        {
            // A copy of the list is iterated, so a card refresh that changes Takeouts cannot break
            // the loop.
            foreach (var card in Takeouts.ToList())
            {
                card.Refresh();
            }
            RaisePropertyChanged(nameof(HasTakeouts));
            SyncTicketsFromTakeouts();
        }

        // ========== DISCOUNT ==========
        private void OpenDiscountPad()
        {
            var order = GetCurrentOrder(create: false);
            if (order == null || order.Items.Count <= 0)
            {
                return;
            }
            var padWin = new NumberPadWindow("Discount")
            {
                Owner = Application.Current?.MainWindow,
            };
            if (DialogChrome.Show(padWin) != true || padWin.Result == null)
            {
                return;
            }
            // The new discount keeps the order's current type. Recalculation runs before it is
            // passed to group members, so the source table is priced first.
            TableOps.AddDiscount(order, "Reduced", padWin.Result.Value, order.DisType, "");
            RecalcCurrent(order);
            PropagatePercentDiscount(order, "Reduced", padWin.Result.Value, order.DisType);
        }

        // 0 = %, 1 = RM — changes the target order's current discount in
        // place, no new discount row: the value re-prices off the
        // subtotal by the new type.
        private void ChangeDisType(string disType)
        {
            var order = GetCurrentOrder(create: false);
            if (order == null || order.Items.Count <= 0)
            {
                return;
            }
            TableOps.ChangeDisType(order, disType);
            RecalcCurrent(order);
            // Orders that belong to no group stop here. For a group, every other member table's
            // order is switched to the same type.
            if (order.GroupId <= 0)
            {
                return;
            }
            foreach (var t in Floor.GetAllTables().Where(t => t.GroupId == order.GroupId && t.Id != order.RefId))
            {
                var member = GetOrderForTable(t.Id);
                if (member == null)
                {
                    continue;
                }
                TableOps.ChangeDisType(member, disType);
                // Member orders are recalculated with tab 0 whatever the current tab is, because
                // group members are always table orders.
                _orders.Recalc(member, Branch, _options, EnumTab.Table, _resource.Items);
            }
        }

        private void PropagatePercentDiscount(PosOrder order, string name,
            decimal disValue, string disType)
        {
            // Only percent discounts propagate to every group member
            // (a flat RM discount stays on the source table).
            if (disType != "0" || order.GroupId <= 0)
            {
                return;
            }
            // The source table is skipped by RefId so the discount is not added to it twice.
            // Member tables with no order are also skipped.
            foreach (var t in Floor.GetAllTables().Where(t => t.GroupId == order.GroupId && t.Id != order.RefId))
            {
                var member = GetOrderForTable(t.Id);
                if (member == null)
                {
                    continue;
                }
                TableOps.AddDiscount(member, name, disValue, disType, "");
                _orders.Recalc(member, Branch, _options, EnumTab.Table, _resource.Items);
            }
        }

        private void StartMoveTable(TableSlotViewModel? slot)
        {
            if (slot == null || slot.IsEmpty)
            {
                return;
            }
            var pick = TablePickWindow.Ask(
                TablePickPurpose.Move, slot.TableId, Floor);
            // Only the first picked table is used as the destination.
            if (pick is not { Count: > 0 })
            {
                return;
            }
            _moveFromTableId = slot.TableId;
            // The source table is stored in a field before the move starts, and the move runs
            // without being awaited.
            _ = FinishMoveTableAsync(pick[0]);
        }
    }
}
