/*
 * Adds menu items to the current order, resolves that order by tab, takes payments and routes the
 * More-menu actions of the main POS screen. A menu pick goes through PrepareMenu, which checks the
 * tab and selection and stock, then either adds one simple line straight away or returns a
 * composer. The composer runs in a popup (OnSelectMenu) or in the order panel (SelectMenuInline
 * followed by AddComposedItems). Both paths end in AddToCurrentOrder, which calls GetCurrentOrder
 * to find or create the order for the selected table, takeout or ticket in the per-source
 * dictionaries. Payment runs from PayAsync into PayCoreAsync, which prompts for tender and then,
 * under _saveLock, completes the sale and settles exactly one source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Helpers;
using PellaVex.Views;

namespace PellaVex.ViewModels
{
    public sealed partial class MainPosViewModel
    {
        /// <summary>
        /// Popup path. A null composer means PrepareMenu refused the pick or already added a simple
        /// line, so nothing more is shown.
        /// </summary>
        private void OnSelectMenu(MenuCardViewModel menu)
        {
            var composer = PrepareMenu(menu);
            if (composer == null || menu == null)
            {
                return;
            }

            var window = new OrderComposerWindow(composer)
            {
                Owner = System.Windows.Application.Current?.MainWindow,
            };
            try
            {
                // Lines are added only when the dialog returns true and yields at least one line.
                // A cancelled dialog or an empty result leaves the order untouched.
                if (DialogChrome.Show(window) == true)
                {
                    var result = window.Result;
                    if (result != null && result.Count > 0)
                    {
                        AddToCurrentOrder(result);
                        AppLog.Info("Menu composed id=" + menu.Id + " lines=" + result.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("[ORDER] popupOrder: " + ex.Message);
                ShowNotice(ex.Message);
            }
        }

        /// <summary>
        /// Baut/validiert das OrderComposerViewModel fuer den inline Order-Panel-Composer;
        /// null = sofort (ohne Addons) hinzugefuegt.
        /// </summary>
        public OrderComposerViewModel SelectMenuInline(MenuCardViewModel menu) => PrepareMenu(menu);

        /// <summary>
        /// Uebernimmt die im Order-Panel gebuendelten Zeilen in die aktuelle Bestellung —
        /// dasselbe AddToCurrentOrder wie im Popup.
        /// </summary>
        public bool AddComposedItems(OrderComposerViewModel composer, int menuId)
        {
            // Inline counterpart of the popup: BuildItems may throw on an invalid selection. The
            // exception is turned into a notice and false, so the panel can stay open for
            // correction.
            IReadOnlyList<PellaVex.Models.PosOrderItem> result;
            try
            {
                result = composer.BuildItems();
            }
            catch (Exception ex)
            {
                PellaVex.Helpers.AppLog.Error("[ORDER] inline compose: " + ex.Message);
                ShowNotice(ex.Message);
                return false;
            }

            if (result == null || result.Count <= 0)
            {
                return false;
            }

            AddToCurrentOrder(result);
            PellaVex.Helpers.AppLog.Info("Menu composed id=" + menuId + " lines=" + result.Count + " inline=1");
            return true;
        }

        /// <summary>
        /// Returns null both when the pick is rejected (with a notice) and when a simple menu has
        /// already been added as one line of quantity 1. Only menus that need addon selection
        /// produce a composer. The checks run in a fixed order, so the first missing selection
        /// decides which notice appears.
        /// </summary>
        private OrderComposerViewModel? PrepareMenu(MenuCardViewModel? menu)
        {
            if (menu == null)
            {
                return null;
            }

            if (IsTableTab && (Floor.SelectedTable == null || Floor.SelectedTable.IsEmpty))
            {
                ShowNotice("Select a table first");
                return null;
            }

            if (IsTakeoutTab && _selectedTakeout == null)
            {
                ShowNotice("Select a takeout first");
                return null;
            }

            // On the takeout tab the takeout check above is the one that applies, so a missing
            // ticket is only reported on other ticket tabs.
            if (IsTicketTab && !IsTakeoutTab && _selectedTicket == null)
            {
                ShowNotice("Select an item first");
                return null;
            }

            // Catches any tab that is neither a table tab nor a ticket tab, where no order source
            // can exist.
            if (!IsTableTab && !IsTicketTab)
            {
                ShowNotice("Select a table first");
                return null;
            }

            if (menu.IsOutOfStock)
            {
                ShowNotice("Sorry! Out of Stock");
                return null;
            }

            // The category is looked up by its resolved id. If no category matches, FirstOrDefault
            // passes null into CategoryNeedsAddons.
            bool categoryNeedsAddons = OrderService.CategoryNeedsAddons(
                _resource.Categories.FirstOrDefault(c => c.ResolvedId == menu.CategoryId));
            if (OrderService.IsSimpleMenu(menu.Item, _options.MenuWithAddon, categoryNeedsAddons))
            {
                // The last argument is true only on ticket tabs other than Outstanding. The same
                // flag is passed to the composer below, so simple and composed lines are created
                // the same way.
                var line = _orders.CreateOrderItem(menu.Item, Branch, 1, IsTicketTab && SelectedTab != EnumTab.Outstanding);
                AddToCurrentOrder(new[] { line });
                AppLog.Info("Menu added id=" + menu.Id + " name=" + menu.Name);
                return null;
            }

            return new OrderComposerViewModel(
                menu.Item,
                _resource.Items,
                _resource.Categories,
                Branch,
                _options,
                _orders,
                IsTicketTab && SelectedTab != EnumTab.Outstanding,
                IsTableTab,
                GetDisplayName());
        }


        /// <summary>
        /// Returns the name shown in the composer. On the table tab the slot's display name wins,
        /// and the current order's RefName is the fallback. Other tabs use only RefName. Without an
        /// existing order the result is an empty string, because create is false and no order is
        /// made here.
        /// </summary>
        private string GetDisplayName()
        {
            if (IsTableTab)
            {
                var slot = Floor.SelectedTable;
                if (slot != null && !string.IsNullOrWhiteSpace(slot.DisplayName))
                {
                    return slot.DisplayName;
                }

                return GetCurrentOrder(create: false)?.RefName ?? "";
            }

            return GetCurrentOrder(create: false)?.RefName ?? "";
        }

        /// <summary>
        /// Blank groups are ignored, so a bad command parameter cannot clear the current menu
        /// group.
        /// </summary>
        private void OnSelectMenuGroup(string? group)
        {
            if (string.IsNullOrWhiteSpace(group))
            {
                return;
            }

            SelectedMenuGroup = group;
        }

        // R/G/F-Kanal-Tab der Menu-Seite
        private void OnSelectMenuChannel(string? channel)
        {
            // Any value other than R, G or F is ignored, which keeps the channel within the three
            // tabs the menu page offers.
            if (channel is not ("R" or "G" or "F"))
            {
                return;
            }

            SelectedMenuChannel = channel;
        }

        public string SelectedMenuChannel
        {
            get => _selectedMenuChannel;
            private set
            {
                // SetProperty returns false when the value is unchanged. Reselecting the active
                // channel therefore neither re-raises the flag properties nor rebuilds the
                // category list.
                if (SetProperty(ref _selectedMenuChannel, value))
                {
                    RaisePropertyChanged(nameof(IsChannelRegular));
                    RaisePropertyChanged(nameof(IsChannelGrab));
                    RaisePropertyChanged(nameof(IsChannelFoodpanda));
                    RaisePropertyChanged(nameof(ShowGrabChannel));
                    RaisePropertyChanged(nameof(ShowFoodpandaChannel));
                    RaisePropertyChanged(nameof(ShowMenuChannel));
                    RebuildCategories();
                }
            }
        }

        private void TogglePosScreenPreview(string? size)
        {
            MoreMenuOpen = false;
            // Does nothing unless the main window is the app's MainWindow type and the preview
            // option is on. The More menu is closed either way.
            if (System.Windows.Application.Current?.MainWindow is not PellaVex.MainWindow main || !ShowScreenPreview)
            {
                return;
            }

            // Only the exact string 1024 selects 1024 wide; any other value, null included, gives
            // 1366. Height is always 768. ToggleScreenPreview reports whether the preview is now
            // on, which picks the notice text.
            var w = size == "1024" ? 1024 : 1366;
            var h = 768;
            bool on = main.ToggleScreenPreview(w, h);
            ShowNotice(on ? $"{w}×{h} preview. MORE → {w}×{h} again to restore." : "Screen restored.");
        }

        /// <summary>
        /// Dispatches More-menu entries by their exact label. Async actions are started
        /// fire-and-forget, so their own error handling must report failures. Any label not matched
        /// below falls through to a notice and a log entry.
        /// </summary>
        private void OnPlaceholder(string? name)
        {
            MoreMenuOpen = false;
            if (name is "Cash" or "Card" or "E-Pay")
            {
                // name is known to be non-null here because it matched one of the three payment
                // labels.
                _ = PayAsync(name!);
                return;
            }

            if (name == "Open Cash Drawer")
            {
                _ = OpenCashDrawerAsync();
                return;
            }

            if (name == "Printer Settings")
            {
                OpenPrinterSettings();
                return;
            }

            if (name == "Reprint Last Receipt")
            {
                _ = ReprintLastAsync();
                return;
            }

            if (name == "Sales List")
            {
                OpenSalesList();
                return;
            }

            if (name == "Move to Outstanding")
            {
                // Table commands receive the currently selected slot, which may be null; each
                // command decides what to do with it.
                MoveToOutstandingCommand.Execute(Floor.SelectedTable);
                return;
            }

            if (name == "Separate Tables")
            {
                SeparateTablesCommand.Execute(Floor.SelectedTable);
                return;
            }

            if (name == "Reservation")
            {
                ReserveTableCommand.Execute(Floor.SelectedTable);
                return;
            }

            if (name == "Cancel Reservation")
            {
                CancelReservationCommand.Execute(Floor.SelectedTable);
                return;
            }

            if (name == "Open Business")
            {
                OpenBusinessCommand.Execute(null);
                return;
            }

            if (name == "Close Business")
            {
                CloseBusinessCommand.Execute(null);
                return;
            }

            // Two spellings of the customer label are accepted. The branch then tells menu from
            // customers by the substring Menu.
            if (name == "Reload Menu" || name == "Reload customers" || name == "Reload Customers")
            {
                if (name.Contains("Menu", StringComparison.Ordinal))
                {
                    ReloadMenuCommand.Execute(null);
                }
                else
                {
                    ReloadCustomersCommand.Execute(null);
                }

                return;
            }

            if (name == "Reload Staffs")
            {
                ReloadStaffsCommand.Execute(null);
                return;
            }

            if (name == "Setup")
            {
                _ = SetupAsync();
                return;
            }

            if (name == "Developer")
            {
                _ = DeveloperAsync();
                return;
            }

            if (name == "Export Tables")
            {
                _ = ExportTablesAsync();
                return;
            }

            if (name == "Export Schema")
            {
                _ = ExportSchemaAsync();
                return;
            }

            if (name == "Import Sales")
            {
                _ = ImportSalesAsync();
                return;
            }

            if (name == "Backup")
            {
                _ = BackupToServerAsync();
                return;
            }

            if (name == "Recovery")
            {
                _ = RecoverFromServerAsync();
                return;
            }

            ShowNotice(name ?? "");
            AppLog.Info("More: " + (name ?? ""));
        }

        // ----- payment / cancel -----

        private bool CanPay()
        {
            // A payable order must exist without creating one, must already have an id above zero,
            // and must hold at least one item. Cancel and the customer display reuse this rule.
            var order = GetCurrentOrder(create: false);
            return order != null && order.Id > 0 && order.Items.Count > 0;
        }

        /// <summary>
        /// Vor dem Display-Oeffnen muss wirklich eine Bestellung da sein; waehrend der
        /// Bill-Anzeige bleibt der Befehl aktiv, damit die Anzeige geschlossen werden kann.
        /// </summary>
        private bool CanOpenCustomerDisplay() => CanPay() || CustomerBillOnDisplay;

        // Der Bestell-Cancel ist nur bei echter Auswahl aktiv
        private bool CanCancelOrder() => CanPay();

        // Jeder Klick auf Cash/Card/E-Pay landet im try
        private async Task PayAsync(string uiMethod, string? deliveryMethod = null)
        {
            // Every click is traced with the current state before any check, so a payment that
            // stops early still leaves a record of what was selected.
            ErrorReporter.Post($"[Pay] click {uiMethod} {PayTraceState()}");
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the notices
                // and bound collections touched in PayCoreAsync need.
                await PayCoreAsync(uiMethod, deliveryMethod).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ErrorReporter.Post($"[Pay] error {uiMethod} {PayTraceState()} {ex}");
                ShowNotice("Payment error: " + ex.Message);
            }
        }

        // Disabled-Klick-Trace. Bei stale-disabled Klick: RaiseCanExecuteChanged nachholen.
        public void ReportPayTapDisabled(System.Windows.Input.ICommand? command)
        {
            // Maps the tapped command back to its label by reference identity; unknown commands
            // are logged as ?.
            var kind = ReferenceEquals(command, PayCashCommand) ? "Cash"
                : ReferenceEquals(command, PayCardCommand) ? "Card"
                : ReferenceEquals(command, PayEPayCommand) ? "E-Pay" : "?";
            // When CanPay is true but the button was disabled, the command's enabled state is
            // stale. The refresh below re-queries every payment command and Cancel.
            bool stale = CanPay();
            // The trace is throttled to one post per 10 seconds so repeated taps on a disabled
            // button don't flood the reporter. The refresh still runs on every tap.
            if (DateTime.Now - _lastPayTapDisabledLog >= TimeSpan.FromSeconds(10))
            {
                _lastPayTapDisabledLog = DateTime.Now;
                ErrorReporter.Post($"[Pay] tap-disabled {kind} stale={stale} " +
                    $"cmdCanExecute={command?.CanExecute(null)} {PayTraceState()}");
            }

            if (stale)
            {
                PayCashCommand.RaiseCanExecuteChanged();
                PayCardCommand.RaiseCanExecuteChanged();
                PayEPayCommand.RaiseCanExecuteChanged();
                PayPrepaidCommand.RaiseCanExecuteChanged();
                CancelOrderCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Builds a one-line diagnostic snapshot of tab, selections and the current order. Any
        /// exception is returned as text, so tracing can never break a payment or a tap handler.
        /// </summary>
        internal string PayTraceState()
        {
            try
            {
                var order = GetCurrentOrder(create: false);
                var od = order == null ? "order=null"
                    : $"order={order.Id} ref={order.RefId} group={order.GroupId} items={order.Items.Count} " +
                      $"due={order.AmountDue} dueGroup={order.AmountDueGroup} updated={order.Updated}";
                return $"tab={SelectedTab} table={Floor.SelectedTable?.TableId ?? 0} " +
                       $"ticket={_selectedTicket?.Id ?? 0} takeout={_selectedTakeout?.Id ?? 0} " +
                       $"canPay={CanPay()} {od}";
            }
            catch (Exception ex)
            {
                return "state-error=" + ex.Message;
            }
        }

        private async Task PayCoreAsync(string uiMethod, string? deliveryMethod)
        {
            var order = GetCurrentOrder(create: false);
            // Same conditions as CanPay, rechecked here because the command may have been enabled
            // by a stale state.
            if (order == null || order.Id <= 0 || order.Items.Count == 0)
            {
                ErrorReporter.Post("[Pay] stop no-order " + uiMethod);
                ShowNotice("There are no orders selected!!");
                return;
            }

            // "Already paid" (prevents double payment after sync/reload)
            if ((IsTakeoutTab && _selectedTakeout?.Status == EnumTableStatus.Paid) ||
                (!IsTableTab && _selectedTicket?.Status == EnumTableStatus.Paid))
            {
                ErrorReporter.Post("[Pay] stop paid " + uiMethod + " " + PayTraceState());
                ShowNotice("Already paid");
                return;
            }

            // On the pre-order tab a stale service charge is removed first. The changed order is
            // persisted and redrawn before the amount due is read for the prompt.
            if (SelectedTab == EnumTab.PreOrder)
            {
                var rawDue = order.AmountDue;
                if (_orders.ClearStalePreOrderServiceCharge(order, Branch, _options, _resource.Items))
                {
                    ErrorReporter.Post($"[Pay] preorder-ssc-cleared ref={order.RefName} due {rawDue} -> {order.AmountDue}");
                    await PersistAsync(order).ConfigureAwait(true);
                    RefreshReceipt();
                    RaiseOrderState();
                }
            }
            // Ticket-tab orders are marked takeout before completion, whatever ticket kind they
            // came from.
            if (IsTicketTab)
            {
                order.Takeout = true;
            }

            PosTable table;
            // Outside the table tab a placeholder table with id 0 carries only the order id. On
            // the table tab the floor's source table is used, then the selected slot's table, then
            // a new table built from the order's RefId.
            if (!IsTableTab)
            {
                table = new PosTable { Id = 0, OrderId = order.Id };
            }
            else
            {
                table = Floor.GetSourceTable(order.RefId) ?? Floor.SelectedTable?.Table ?? new PosTable
                {
                    Id = order.RefId,
                    OrderId = order.Id,
                };
            }

            var payOrder = order;
            // A held lock is only logged. The prompt still opens, and WaitAsync further down waits
            // for the other save to finish.
            if (_saveLock.CurrentCount == 0)
            {
                ErrorReporter.Post($"[Pay] lock-busy {uiMethod} order={order.Id}");
            }

            // Gruppierte Tische werden als ein einziger Sale bezahlt; die uebrigen Tische
            // der Gruppe werden vor dem Abschluss storniert.
            var siblingTables = new List<int>();
            // For a grouped table, the orders of every table in the group, this one included, are
            // merged into payOrder. Tables without an order are dropped by OfType. siblingTables
            // lists only the other tables, which are cancelled before completion.
            if (IsTableTab && order.GroupId > 0)
            {
                var siblings = Floor.GetAllTables()
                    .Where(t => t.GroupId == order.GroupId)
                    .Select(t => GetOrderForTable(t.Id));
                payOrder = TableOps.CreateGroupOrder(order, siblings.OfType<PosOrder>().ToList(), (decimal)Branch.ServiceCharge);
                siblingTables = Floor.GetAllTables()
                    .Where(t => t.GroupId == order.GroupId && t.Id != order.RefId)
                    .Select(t => t.Id)
                    .ToList();
            }

            // A delivery payment without a chosen delivery method ends here without prompting.
            if (uiMethod == "Delivery" && string.IsNullOrWhiteSpace(deliveryMethod))
            {
                return;
            }

            // The prompt amount starts from PayAmountDue(order) and is replaced by
            // payOrder.AmountDue when that is positive and the order is ungrouped or has no group
            // due. Example: an ungrouped order due 25.40 prompts 25.40. A grouped order with
            // AmountDueGroup 60 keeps the PayAmountDue value.
            decimal payPrompt = TableOps.PayAmountDue(order);
            if (payOrder.AmountDue > 0m && (order.GroupId == 0 || order.AmountDueGroup <= 0m))
            {
                payPrompt = payOrder.AmountDue;
            }

            // Cash, Card, CashCard and Prepaid open prompts. BankIn and Delivery build the payment
            // data directly with the rounded due as tendered. Every other label, E-Pay included,
            // uses the e-payment prompt with the branch's delivery list.
            PellaVex.Models.PaymentPayData? payData = uiMethod switch
            {
                "Cash" => _paymentPrompt.PromptCash(payPrompt),
                "Card" => _paymentPrompt.PromptCard(payPrompt, payOrder.Items.Count),
                "CashCard" => _paymentPrompt.PromptCashCard(payPrompt),
                "Prepaid" => PromptPrepaid(payPrompt),
                "BankIn" => new PellaVex.Models.PaymentPayData
                {
                    AmountDue = payPrompt,
                    AmountTendered = OrderCalc.GetRoundedDue(payPrompt),
                    PaymentMethod = "BankIn",
                },
                "Delivery" => new PellaVex.Models.PaymentPayData
                {
                    AmountDue = payPrompt,
                    AmountTendered = OrderCalc.GetRoundedDue(payPrompt),
                    ChangeDue = 0m,
                    PaymentMethod = deliveryMethod ?? "",
                },
                _ => _paymentPrompt.PromptEPay(payPrompt, Branch.Deliveries),
            };

            // A null result means the prompt was closed without paying, so nothing has been
            // changed yet and the method just returns.
            if (payData == null)
            {
                ErrorReporter.Post($"[Pay] prompt-closed {uiMethod} order={order.Id}");
                return;
            }

            // The recorded method name comes from the prompt result where the prompt supplies one.
            // Card without a returned method becomes Credit Card, and the default branch falls
            // back to a fixed e-payment label.
            string paymentMethod = uiMethod switch
            {
                "Cash" => "Cash",
                "Card" when !string.IsNullOrWhiteSpace(payData.PaymentMethod) => payData.PaymentMethod!,
                "Card" => "Credit Card",
                "CashCard" => "CashCard",
                "Prepaid" => "Prepaid",
                "BankIn" => "BankIn",
                "Delivery" => payData.PaymentMethod!,
                _ when !string.IsNullOrWhiteSpace(payData.PaymentMethod) => payData.PaymentMethod!,
                _ => "TouchNGo",
            };
            CheckOnlineTotalMismatch(payOrder, "payment");

            // Everything that changes stored state happens inside the lock: sibling cancellation,
            // sale completion, clearing the settled source and printing. The finally block
            // releases it even when completion throws.
            await _saveLock.WaitAsync().ConfigureAwait(true);
            try
            {
                foreach (var siblingTableId in siblingTables)
                {
                    await ((IPosSyncHost)this).CancelTableAsync(siblingTableId).ConfigureAwait(true);
                }

                // Lines are realigned on the order actually paid, which for a group is the merged
                // order, just before it is handed to CompleteAsync.
                TableOps.ReAlignLines(payOrder);
                var outcome = await _payment.CompleteAsync(
                    payOrder,
                    table,
                    paymentMethod,
                    payData,
                    (decimal)Branch.ServiceCharge,
                    _session.AccessToken,
                    SelectedSellerPersonId,
                    Branch.CloseTime).ConfigureAwait(true);

                // After completion, exactly one source is settled: the takeout on the takeout tab,
                // the selected ticket on any tab other than 0, or else the table, which is emptied
                // and broadcast as having no order.
                if (IsTakeoutTab && order.Takeout && _selectedTakeout != null)
                {
                    _selectedTakeout.Status = EnumTableStatus.Paid;
                    await _local.UpdateTakeoutAsync(_selectedTakeout).ConfigureAwait(true);
                    RefreshTakeoutCards();
                    SyncTicketsFromTakeouts();
                }
                else if (_selectedTicket != null && SelectedTab != EnumTab.Table)
                {
                    // A paid outstanding ticket is removed outright: its stored order, the print
                    // cache entry, the stored ticket and the dictionary entry. Matching cards are
                    // removed by walking backwards, so RemoveAt does not shift entries that have
                    // not been checked yet.
                    if (_selectedTicket.Kind == "outstanding")
                    {
                        var paid = _selectedTicket;
                        if (paid.OrderId > 0)
                        {
                            await _local.DeleteOrderAsync(paid.OrderId).ConfigureAwait(true);
                            _print.RemoveLastOrder(paid.OrderId);
                        }
                        await _local.DeleteTicketAsync(paid).ConfigureAwait(true);
                        _ordersByTicket.Remove((paid.Kind, paid.Id));
                        for (int i = Tickets.Count - 1; i >= 0; i--)
                        {
                            if (Tickets[i].Id == paid.Id && Tickets[i].Kind == "outstanding")
                                Tickets.RemoveAt(i);
                        }
                        _selectedTicket = null;
                        RaisePropertyChanged(nameof(HasTickets));
                    }
                    else
                    {
                        // Other ticket kinds stay listed but are marked paid. Every card sharing
                        // the ticket id is refreshed. A pre-order with an order number also has
                        // its online order completed.
                        _selectedTicket.Status = EnumTableStatus.Paid;
                        await _local.UpdateTicketAsync(_selectedTicket).ConfigureAwait(true);
                        foreach (var ticket in Tickets.Where(x => x.Id == _selectedTicket.Id))
                        {
                            ticket.Refresh();
                        }

                        if (_selectedTicket.Kind == "preorder" && _selectedTicket.OrderSn > 0)
                        {
                            await CompleteOnlinePreOrderAsync(_selectedTicket.OrderSn).ConfigureAwait(true);
                        }
                    }
                }
                else
                {
                    // Table settlement drops the cached order, resets the floor slot to no order,
                    // broadcasts an empty order for the table and reports a zero amount.
                    _ordersByTable.Remove(table.Id);
                    Floor.ApplyOrderSnapshot(table.Id, 0, false, "");
                    _posSync.BroadcastSyncTable(table, PosSyncMapper.CreateEmptyOrder(table));
                    ReportTableStatus(table.Id, 0m);
                }

                RefreshReceipt();
                // Re-evaluates the payment and cancel commands now that the current order has been
                // settled.
                PayCashCommand.RaiseCanExecuteChanged();
                PayCardCommand.RaiseCanExecuteChanged();
                PayEPayCommand.RaiseCanExecuteChanged();
                PayPrepaidCommand.RaiseCanExecuteChanged();
                CancelOrderCommand.RaiseCanExecuteChanged();
                // A sale that was saved locally but not uploaded is reported as pending, not as a
                // failure. The local id is logged so the pending sale can be found later.
                if (outcome.SyncPending)
                {
                    ShowNotice("Saved locally / Sync pending");
                    AppLog.Warn($"[Sale] Sync pending localId={outcome.LocalSaleId} {outcome.UploadError}");
                }
                else
                {
                    ShowNotice($"Paid {paymentMethod}  #{outcome.Sale.Sequence}");
                    AppLog.Info($"[Sale] Paid localId={outcome.LocalSaleId} sale_id={outcome.BackendSaleId}");
                }

                ErrorReporter.Post(
                    $"[Pay] done {uiMethod} order={payOrder.Id} localId={outcome.LocalSaleId} " +
                    $"saleId={outcome.BackendSaleId} syncPending={outcome.SyncPending}");
                // Post-payment steps run in order: the customer follow-up, the unsynced-sales log,
                // then the idle customer display, all before the receipt prints.
                await AfterPaidCustomerAsync(payOrder, outcome.Sale, paymentMethod, payData)
                    .ConfigureAwait(true);
                await RefreshUnsyncedAsync().ConfigureAwait(true);
                _customerDisplay.ShowIdle();

                // Print errors get their own catch, so a printer fault after a completed sale is
                // only logged and never reported as a failed payment.
                try
                {
                    if (!payData.SkipReceiptPrint)
                    {
                        // The seller name is looked up only for a positive person id that matches
                        // the sale; otherwise null is passed.
                        await _print.PrintReceiptAfterPaymentAsync(payOrder, outcome.Sale, _options, Branch,
                            Sellers.FirstOrDefault(s => s.PersonId > 0 && s.PersonId == outcome.Sale.SellerPersonId)?.Name)
                            .ConfigureAwait(true);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("[PRINT] receipt after payment: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.Post($"[Pay] failed {uiMethod} order={payOrder.Id} {ex}");
                ShowNotice(ex.Message);
            }
            finally
            {
                _saveLock.Release();
            }
        }

        /// <summary>
        /// Background sync of sales not yet uploaded. Failures are only logged as warnings, so a
        /// periodic call never throws to its caller.
        /// </summary>
        private async Task SyncUnsyncedSalesAsync()
        {
            try
            {
                await _unsynced.TrySyncAsync(_session.AccessToken).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Sale] periodic sync2: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs how many unsynced sales remain, and only when there is at least one. A failed query
        /// is logged as a warning and swallowed.
        /// </summary>
        private async Task RefreshUnsyncedAsync()
        {
            try
            {
                var count = await _unsynced.LogUnsyncedAsync().ConfigureAwait(true);
                if (count > 0)
                {
                    AppLog.Info($"[Sale] Unsynced sales visible={count}");
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Sale] Unsynced query failed: " + ex.Message);
            }
        }

        private void OnTableInfo(TableSlotViewModel? slot)
        {
            // Empty or missing slots show no info dialog.
            if (slot == null || slot.IsEmpty)
            {
                return;
            }

            var zone = Floor.Zones.FirstOrDefault(z => z.Id == slot.ZoneId);
            // The zone name falls back to an empty string when the slot's zone id is not in the
            // floor's zone list. The status label and language are resolved at the moment the
            // dialog opens.
            var info = PellaVex.Helpers.TableInfoModal.Create(
                slot.TableId,
                slot.Name,
                slot.DisplayName,
                slot.ZoneId,
                zone?.Name ?? "",
                PellaVex.Helpers.TableStatusLabels.For(slot.Status),
                slot.GroupId,
                slot.OrderId,
                BranchSn,
                PellaVex.Helpers.UiText.LoadSavedLang());
            DialogChrome.Show(new TableInfoWindow(info));
            AppLog.Info($"Table info id={slot.TableId} status={slot.Status}");
        }

        private void ToggleLayoutMode()
        {
            MoreMenuOpen = false;
            // Flips between custom and sequence layout. The choice is written into the floor and
            // the saved options, so it survives a restart, and the dependent command and More-menu
            // text are refreshed.
            var next = Floor.IsCustomMode ? EnumLayout.Sequence : EnumLayout.Custom;
            Floor.LayoutMode = next;
            _options.LayoutMode = next;
            _optionService.Save(_options);
            AppLog.Info($"layoutMode={next} ({Floor.LayoutModeLabel})");
            RelayoutTablesCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(MoreTableLayoutText));
            ShowNotice("Layout: " + Floor.LayoutModeLabel);
        }

        private void Logout()
        {
            MoreMenuOpen = false;
            // Declining the confirmation leaves the session running; on Yes, background work stops
            // before the auth logout and the switch to the login view.
            if (!ConfirmDialog.Ask("Are you sure Sign-out?", "LOG-OUT", "Yes", "No"))
            {
                return;
            }

            Stop();
            _auth.Logout();
            _navigator.ShowLogin();
        }

        /// <summary>
        /// Timers, sync, the printer keep-alive and the display are stopped before returning to
        /// login, so nothing keeps firing after sign-out or a session expiry. Runs once.
        /// </summary>
        public void Stop()
        {
            // Guarded by _stopped so a second call (for example sign-out after a session expiry)
            // does nothing. The printer status handler is unsubscribed before the keep-alive
            // stops, and the customer display is disposed, so Stop must be the last use of them.
            if (_stopped)
                return;
            _stopped = true;
            _clock.Stop();
            _posSync.Stop();
            _printerService.LanProbeStatusChanged -= OnLanProbeStatusChanged;
            _printerService.StopLanKeepAlive();
            _staffCallRingTimer.Stop();
            StopOnlineSoundTimers();
            _customerDisplay.Dispose();
        }

        private bool _stopped;

        /// <summary>
        /// Runs on each clock tick: updates the date and time texts and the floor's elapsed times.
        /// </summary>
        private void TickClock()
        {
            var now = DateTime.Now;
            ClockDate = now.ToString("yyyy-MM-dd");
            ClockTime = now.ToString("HH:mm:ss");
            Floor.RefreshTimes();
            // Business-Flags neu laden, sobald der Geschaeftstag (Close-Time) wechselt.
            if (_businessFlagsDay.Length > 0)
            {
                var today = BusinessDay.GetToday(Branch.CloseTime);
                if (today != _businessFlagsDay)
                {
                    _ = RefreshBusinessFlagsAsync();
                }
            }
        }

        private void ShowNotice(string message)
        {
            // Restarting the timer gives each new message the full display time, even if an
            // earlier notice was still showing.
            NoticeMessage = message;
            _noticeTimer.Stop();
            _noticeTimer.Start();
        }

        /// <summary>
        /// Resolves the order for the current selection from one of three caches: tickets keyed by
        /// kind and id, takeouts by id, or tables by table id. With create false, nothing is added.
        /// For tickets and takeouts, the order already attached to the selection is returned only
        /// if it has items or an id. With create true, a missing order is created, cached and
        /// attached.
        /// </summary>
        private PosOrder? GetCurrentOrder(bool create)
        {
            // The reservation tab and the takeout tab skip the ticket branch, even though they
            // count as ticket tabs.
            if (IsTicketTab && !IsTakeoutTab && SelectedTab != EnumTab.Reservation)
            {
                if (_selectedTicket == null)
                {
                    return null;
                }

                var key = (_selectedTicket.Kind, _selectedTicket.Id);
                if (_ordersByTicket.TryGetValue(key, out var existing))
                {
                    return existing;
                }

                if (!create)
                {
                    // Backend hat die Bestellung des Tickets schon geliefert
                    if (_selectedTicket.Order.Items.Count <= 0 && _selectedTicket.Order.Id <= 0)
                    {
                        return null;
                    }
                    return _selectedTicket.Order;
                }

                var order = _orders.CreateOrder(_selectedTicket.Id, _selectedTicket.Name);
                // Every ticket kind except outstanding is created as takeout; only the delivery
                // kind is also flagged as delivery.
                order.Takeout = _selectedTicket.Kind != "outstanding";
                order.Delivery = _selectedTicket.Kind == "delivery";
                _ordersByTicket[key] = order;
                _selectedTicket.Order = order;
                return order;
            }

            if (IsTakeoutTab)
            {
                if (_selectedTakeout == null)
                {
                    return null;
                }

                if (_ordersByTakeout.TryGetValue(_selectedTakeout.Id, out var existing))
                {
                    return existing;
                }

                if (!create)
                {
                    // Gleiches Prinzip: Backend hat die Takeout-Bestellung schon geliefert
                    if (_selectedTakeout.Order.Items.Count <= 0 && _selectedTakeout.Order.Id <= 0)
                    {
                        return null;
                    }
                    return _selectedTakeout.Order;
                }

                var order = _orders.CreateOrder(_selectedTakeout.Id, _selectedTakeout.Name);
                order.Takeout = true;
                _ordersByTakeout[_selectedTakeout.Id] = order;
                _selectedTakeout.Order = order;
                return order;
            }

            var tableSlot = Floor.SelectedTable;
            // With no table, or an empty slot, there is no order, even when create is true.
            if (tableSlot == null || tableSlot.IsEmpty)
            {
                return null;
            }

            if (_ordersByTable.TryGetValue(tableSlot.TableId, out var tableOrder))
            {
                return tableOrder;
            }

            if (!create)
            {
                return null;
            }

            var newOrder = _orders.CreateOrder(tableSlot.TableId, tableSlot.DisplayName);
            _ordersByTable[tableSlot.TableId] = newOrder;
            return newOrder;
        }

        /// <summary>
        /// Creates the order on first use, so the first item added to a fresh table, takeout or
        /// ticket opens its order. With no valid selection the items are dropped silently.
        /// </summary>
        private void AddToCurrentOrder(IReadOnlyList<PosOrderItem> items)
        {
            var order = GetCurrentOrder(create: true);
            if (order == null)
            {
                return;
            }

            _orders.AddItems(order, items);
            RecalcCurrent(order);
        }

        private void ChangeLineQty(ReceiptLineViewModel? line, int delta)
        {
            var order = GetCurrentOrder(create: false);
            if (order == null || line?.Item == null)
            {
                return;
            }

            // Decreasing a line at count 1 is refused; removing the last unit is left to the trash
            // icon or Cancel.
            if (delta < 0 && line.Item.Count <= 1)
            {
                return;
            }

            int countBefore = line.Item.Count;
            _orders.ChangeQty(order, line.Item, delta);
            RecalcCurrent(order);

            // Minus meldet eine Einheit als 'Partial Cancelled'
            if (delta < 0 && line.Item.Count < countBefore)
            {
                ReportPartialCancel(order, line.Item.Name + ",1," + FormatPartialPrice(line.Item.Price));
            }
        }

        // Das Papierkorb-Icon streicht das ganze Item ('Partial Cancelled' mit Zeilenbetrag);
        // der letzte Eintrag bleibt stehen (stattdessen Cancel verwenden).
        private void RemoveReceiptLine(ReceiptLineViewModel? line)
        {
            var order = GetCurrentOrder(create: false);
            if (order == null || line?.Item == null)
            {
                return;
            }

            // The last remaining item cannot be removed this way; the order has to be cancelled
            // instead.
            if (order.Items.Count <= 1)
            {
                ShowNotice("If there is no item, please Cancel it!");
                return;
            }

            var item = line.Item;
            // The report text is built before the item is removed and uses the line total.
            // Example: price 4.50 with count 2 reports name,2, and the formatted 9.00.
            var itemPrice = item.Price * item.Count;
            var value = item.Name + "," + item.Count + "," + FormatPartialPrice(itemPrice);
            order.Items.Remove(item);
            RecalcCurrent(order);
            ReportPartialCancel(order, value);
        }
    }
}
