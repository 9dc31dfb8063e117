/*
 * Binds the point-of-sale screen's commands to their handlers, and implements the bill lists for
 * takeout, delivery, pre-order, queue and outstanding orders, the business-day open and close
 * flow, and two table actions. The ticket handlers share the observable Tickets list, the
 * _ordersByTicket cache keyed by (kind, id), and _selectedTicket. Loading a tab or selecting a
 * card rebuilds or updates these before the receipt and payment commands are refreshed. New
 * tickets and outstanding moves are inserted first to obtain a database id, then linked to their
 * order and saved again. The table actions read and update _ordersByTable, then persist each
 * order, update the Floor snapshot and broadcast the change.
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

public sealed partial class MainPosViewModel
{
    /// <summary>
    /// Creates every command object. Async handlers assigned with "_ =" discard the returned task,
    /// so the command returns as soon as the handler reaches its first await. It also subscribes to
    /// the static UiText.LanguageChanged event and starts the customer and seller loads.
    /// </summary>
    private void InitOperations()
    {
        OpenBusinessCommand = new RelayCommand(OpenBusinessAsync);
        CloseBusinessCommand = new RelayCommand(CloseBusinessAsync);
        CreateTicketCommand = new RelayCommand(() => CreateTicketAsync());
        RefreshTicketsCommand = new RelayCommand(() => RefreshCurrentTabAsync());
        RemoveEmptyTakeoutsCommand = new RelayCommand(() => RemoveEmptyTakeoutsAsync());
        PreOrderHistoryCommand = new RelayCommand(() => ShowNotice("Today processed. FIELD TEST REQUIRED."));
        ReservationPrevCommand = new RelayCommand(() => ShiftReservationMonth(-1));
        ReservationNextCommand = new RelayCommand(() => ShiftReservationMonth(1));
        NewReservationCommand = new RelayCommand(OpenNewReservation);
        SelectReservationDayCommand = new RelayCommand<ReservationDayViewModel>(OnSelectReservationDay);
        SelectReservationRowCommand = new RelayCommand<ReservationListRowViewModel>(OnSelectReservationRow);
        RefreshQueueCommand = new RelayCommand(() => LoadQueueAsync());
        CallNextQueueCommand = new RelayCommand(() => CallNextQueueAsync());
        CancelQueueCommand = new RelayCommand<QueueTicketRowViewModel>(row => _ = CancelQueueAsync(row));
        SelectTicketCommand = new RelayCommand<TicketCardViewModel>(OnSelectTicket);
        ToggleDeliveryCommand = new RelayCommand<TicketCardViewModel>(card => _ = ToggleTicketDeliveryAsync(card));
        CompleteTicketCommand = new RelayCommand<TicketCardViewModel>(OnCompleteTicket);
        // Uses CanPay as the enabled predicate, so the button follows the selected order;
        // OnSelectTicket raises CanExecuteChanged for it.
        PayCashCardCommand = new RelayCommand(() => PayAsync("CashCard"), CanPay);
        SystemOptionsCommand = new RelayCommand(OpenSystemOptions);
        EinvoiceCommand = new RelayCommand(OpenEinvoice);
        MallReportCommand = new RelayCommand(OpenMallReport);
        StaffAttendanceCommand = new RelayCommand(OpenStaffAttendance);
        StaffScheduleCommand = new RelayCommand(() => OpenManageSchedule());
        ManageMenuCommand = new RelayCommand(OpenManageMenu);
        // The relayout, table-edit and zone-edit commands are gated by CanRelayoutTables or
        // CanEditTables; the zone editor shares the table-edit flag.
        RelayoutTablesCommand = new RelayCommand(OpenRelayout, () => CanRelayoutTables);
        EditTablesCommand = new RelayCommand(() => EditTablesAsync(), () => CanEditTables);
        EditZonesCommand = new RelayCommand(OpenEditZone, () => CanEditTables);
        RegisterCustomerCommand = new RelayCommand(OpenCustomerAdd);
        HolidaysCommand = new RelayCommand(OpenHolidays);
        TroubleshootingCommand = new RelayCommand(OpenTroubleshooting);
        CommandConsoleCommand = new RelayCommand(OpenCommandConsole);
        LanguageCommand = new RelayCommand(SelectLanguage);
        // The subscription is added each time InitOperations runs, and each raise re-applies the
        // UI language.
        UiText.LanguageChanged += _ => ApplyUiLanguage();
        ClearPastDataCommand = new RelayCommand(() => ClearPastDataAsync());
        ShoppingMallCommand = new RelayCommand(OpenOnlineMall);
        DualScreenCommand = new RelayCommand(ToggleDualScreen);
        UpdatePosCommand = new RelayCommand(UpdatePos);
        MoveToOutstandingCommand = new RelayCommand<TableSlotViewModel>(slot => _ = MoveToOutstandingAsync(slot));
        SeparateTablesCommand = new RelayCommand<TableSlotViewModel>(slot => _ = SeparateTablesAsync(slot));
        SplitBillCommand = new RelayCommand<TableSlotViewModel>(slot => _ = SplitBillAsync(slot));
        UndoSplitCommand = new RelayCommand<TableSlotViewModel>(slot => _ = UndoSplitAsync(slot));
        ReserveTableCommand = new RelayCommand<TableSlotViewModel>(slot => _ = ReserveTableAsync(slot));
        CancelReservationCommand = new RelayCommand<TableSlotViewModel>(slot => _ = CancelReservationAsync(slot));
        ReloadCustomersCommand = new RelayCommand(() => LoadCustomersAsync(true));
        ReloadMenuCommand = new RelayCommand(() => ReloadMenusAsync());
        ReloadStaffsCommand = new RelayCommand(() => LoadSellersAsync(true));
        SelectMemberCommand = new RelayCommand<PosCustomer>(OnSelectMember);
        // Prepaid payment needs both the general CanPay check and UsePrepaid to be true.
        PayPrepaidCommand = new RelayCommand(() => PayAsync("Prepaid"),
            () => CanPay() && UsePrepaid);
        ExtraChargeCommand = new RelayCommand(OpenExtraCharge);
        SetPartySizeCommand = new RelayCommand<TableSlotViewModel>(SetPartySize);

        // Initial loads pass false and are not awaited, while the reload commands above pass true
        // for the same loaders.
        _ = LoadCustomersAsync(false);
        _ = LoadSellersAsync(false);
    }

    /// <summary>Reload bills for the active ticket tab.</summary>
    public async Task LoadTicketsForTabAsync()
    {
        // Non-ticket tabs such as Table leave Tickets untouched.
        if (!IsTicketTab) return;
        if (SelectedTab == EnumTab.Takeout)
        {
            // The takeout list is rebuilt from the in-memory Takeouts collection rather than read
            // from the local store.
            SyncTicketsFromTakeouts();
            return;
        }
        if (SelectedTab == EnumTab.Reservation)
        {
            await LoadReservationScreenAsync().ConfigureAwait(true);
            return;
        }
        if (SelectedTab == EnumTab.Queue)
        {
            await LoadQueueAsync().ConfigureAwait(true);
            return;
        }

        // Any ticket tab not listed here falls back to the "takeout" kind.
        var kind = SelectedTab switch
        {
            EnumTab.Outstanding => "outstanding",
            EnumTab.Delivery => "delivery",
            EnumTab.PreOrder => "preorder",
            _ => "takeout",
        };

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Tickets and the cache are
            // changed on the thread that started the load.
            var list = await _local.GetTicketsAsync(kind).ConfigureAwait(true);
            Tickets.Clear();
            // The cache is cleared with the list; only tickets whose order already has a positive
            // id are cached again.
            _ordersByTicket.Clear();
            foreach (var ticket in list)
            {
                if (ticket.Order.Id > 0)
                    _ordersByTicket[(ticket.Kind, ticket.Id)] = ticket.Order;
                Tickets.Add(new TicketCardViewModel(ticket));
            }
            RaisePropertyChanged(nameof(HasTickets));
            if (kind == "preorder")
            {
                // The online pre-order refresh is started without awaiting it, so the local list
                // shows first.
                AttachPreOrderOnline();
                _ = RefreshPreOrderOnlineAsync();
            }
            // A ticket is auto-selected only when nothing is selected. Because _selectedTicket is
            // not cleared here, an earlier selection from another tab suppresses the auto-select.
            if (_selectedTicket is null && Tickets.Count > 0)
                OnSelectTicket(Tickets[0]);
        }
        catch (Exception ex)
        {
            // A failed read is only logged; if GetTicketsAsync throws, Tickets keeps its previous
            // contents.
            AppLog.Warn("[DB] tickets " + kind + ": " + ex.Message);
        }
    }

    /// <summary>Bill card selection for takeout / pre-order / outstanding.</summary>
    public void OnSelectTicket(TicketCardViewModel? card)
    {
        if (card is null) return;
        // Takeout cards go through OnSelectTakeout when a takeout with the same id exists;
        // otherwise they fall through to the generic path below.
        if (card.Kind == "takeout" || SelectedTab == EnumTab.Takeout)
        {
            var match = Takeouts.FirstOrDefault(x => x.Id == card.Id);
            if (match is not null)
            {
                _selectedTicket = card.Ticket;
                OnSelectTakeout(match);
                return;
            }
        }
        // Reservation cards switch to the Table tab and use the card id as the table id on the
        // floor plan.
        if (card.Kind == "reservation")
        {
            SelectedTab = EnumTab.Table;
            SyncTabs();
            ApplyTableSelection(Floor.SelectTable(card.Id), true);
            return;
        }

        _selectedTicket = card.Ticket;
        if (card.Ticket.Order.Id > 0)
            _ordersByTicket[(card.Kind, card.Id)] = card.Ticket.Order;
        // Selection is matched on both id and kind because the cache key shows ids are only unique
        // within a kind.
        TicketCardViewModel.SelectOnly(Tickets, card.Id, card.Kind);
        FoldReceiptItems(card.Kind, card.Id);
        ReceiptTitle = card.Name;
        RefreshReceipt();
        RaiseOrderState();
        // All four payment commands are re-queried because their enabled state depends on the
        // newly selected order.
        PayCashCommand.RaiseCanExecuteChanged();
        PayCardCommand.RaiseCanExecuteChanged();
        PayEPayCommand.RaiseCanExecuteChanged();
        PayCashCardCommand.RaiseCanExecuteChanged();
        // An order with items shows the receipt (0); an empty one, such as a freshly created
        // ticket, shows the menu (1).
        ReceiptOrMenu = card.Ticket.Order.Items.Count > 0 ? 0 : 1;
    }

    private void OnCompleteTicket(TicketCardViewModel? card)
    {
        // Only takeout cards can be completed here; other kinds and takeout ids with no matching
        // takeout are ignored.
        if (card is null || card.Kind != "takeout") return;
        var match = Takeouts.FirstOrDefault(x => x.Id == card.Id);
        if (match is not null) _ = CompleteTakeoutAsync(match);
    }

    /// <summary>Keep the Takeouts left-column and receipt card list in sync when the bill fields change.</summary>
    internal void SyncTicketsFromTakeouts()
    {
        // Runs only while the Takeout tab is visible, so calls from other tabs are no-ops.
        if (SelectedTab != EnumTab.Takeout) return;
        if (_selectedTakeout is not null)
            TakeoutCardViewModel.SelectOnly(Takeouts, _selectedTakeout);
        // The card list is recreated from scratch, copying each takeout's IsSelected flag onto its
        // new ticket card.
        Tickets.Clear();
        foreach (var card in Takeouts)
        {
            var ticket = LocalPosRepository.ToTicket(card.Takeout);
            var vm = new TicketCardViewModel(ticket) { IsSelected = card.IsSelected };
            Tickets.Add(vm);
        }
        if (_selectedTakeout is not null)
        {
            // _selectedTicket is repointed to the rebuilt card's ticket, because the previous card
            // objects were just discarded.
            TicketCardViewModel.SelectOnly(Tickets, _selectedTakeout.Id, "takeout");
            var sel = Tickets.FirstOrDefault(x => x.IsSelected);
            if (sel is not null) _selectedTicket = sel.Ticket;
        }
        RaisePropertyChanged(nameof(HasTickets));
    }

    private async Task CreateTicketAsync()
    {
        if (SelectedTab == EnumTab.Takeout)
        {
            await CreateTakeoutAsync().ConfigureAwait(true);
            SyncTicketsFromTakeouts();
            return;
        }

        // Only Delivery, Queue and PreOrder create tickets here; any other tab maps to "" and the
        // method returns.
        var kind = SelectedTab switch
        {
            EnumTab.Delivery => "delivery",
            EnumTab.Queue => "queue",
            EnumTab.PreOrder => "preorder",
            _ => "",
        };
        if (string.IsNullOrEmpty(kind)) return;

        string phone = "", extra = "";
        // A cancelled phone prompt leaves phone as "", and the ticket is still created.
        if (kind == "delivery" || kind == "preorder")
        {
            var prompt = new TextPromptWindow("Contact", "Phone", "")
            {
                Owner = System.Windows.Application.Current?.MainWindow,
            };
            if (DialogChrome.Show(prompt) == true)
                phone = prompt.Result ?? "";
        }
        // Only delivery tickets ask for an optional external order id.
        if (kind == "delivery")
        {
            var prompt = new TextPromptWindow("Grab / external id", "Optional order id", "")
            {
                Owner = System.Windows.Application.Current?.MainWindow,
            };
            if (DialogChrome.Show(prompt) == true)
                extra = prompt.Result ?? "";
        }

        // Tickets created from this screen always use the "inhouse" delivery type.
        await AddNewTicketAsync(kind, phone, extra, "inhouse").ConfigureAwait(true);
    }

    private async Task AddNewTicketAsync(string kind, string phone, string extra, string deliveryType)
    {
        // Selects the daily numbering sequence; any kind outside delivery, queue and preorder
        // shares the takeout sequence.
        var dailyKind = kind switch
        {
            "delivery" => "delivery",
            "queue" => "queue",
            "preorder" => "preorder",
            _ => "takeout",
        };
        // If Issue returns 3 for "delivery", the name below becomes "Delivery3".
        int daily = _dailySeq.Issue(dailyKind);
        string name = kind switch
        {
            "delivery" => $"Delivery{daily}",
            "queue" => $"Q{daily}",
            "preorder" => $"Pre{daily}",
            _ => $"TakeOut{daily}",
        };
        var order = _orders.CreateOrder(0, name);
        // Takeout is true for every kind except "outstanding", and Delivery only for "delivery".
        order.Takeout = kind != "outstanding";
        order.Delivery = kind == "delivery";
        var ticket = new PosTicket
        {
            Kind = kind,
            Name = name,
            Phone = phone,
            ExternalOrderId = extra,
            DeliveryType = deliveryType,
            Status = PosTicketStatus.Selected,
            Order = order,
        };
        // The insert assigns ticket.Id, which the order needs as its RefId before the second
        // write.
        await _local.AddTicketAsync(ticket).ConfigureAwait(true);
        // Name is set back to the generated value before the update, so the stored name matches
        // order.RefName.
        ticket.Name = name;
        order.RefId = ticket.Id;
        order.RefName = ticket.Name;
        await _local.UpdateTicketAsync(ticket).ConfigureAwait(true);
        // The new order is cached under (kind, id) so payment and receipt code can find it without
        // a reload.
        _ordersByTicket[(kind, ticket.Id)] = order;
        var vm = new TicketCardViewModel(ticket);
        Tickets.Add(vm);
        RaisePropertyChanged(nameof(HasTickets));
        OnSelectTicket(vm);
        // Forces the menu side after selection so items can be added straight away.
        ReceiptOrMenu = 1;
        ShowNotice(name);
    }

    private async Task RefreshBusinessFlagsAsync()
    {
        // The business day is derived from the branch close time, so time after midnight but
        // before closing counts as the previous day.
        var day = BusinessDay.GetToday(Branch.CloseTime);
        _businessFlagsDay = day;
        var cs = await _saleRepo.GetCashupAsync(day).ConfigureAwait(true);
        ClosedBusiness = CashupDayService.IsBusinessClosed(day);
        // A cashless branch is auto-opened only when the day is not closed, has no cashup or no
        // positive opening cash, and was not already auto-opened in this session. If the auto-open
        // returns null, "?? cs" keeps the cashup read above.
        if (_options.Cashless && !ClosedBusiness && (cs is null || cs.OpenAmountCash <= 0) && _autoOpenedDay != day)
            cs = await AutoOpenCashlessAsync(day).ConfigureAwait(true) ?? cs;
        // DoneOpenBusiness is recomputed from the possibly new cashup before the dependent
        // indicator properties are raised.
        DoneOpenBusiness = CashupDayService.IsOpened(cs, _options.Cashless);
        RaisePropertyChanged(nameof(DoneOpenBusiness));
        RaisePropertyChanged(nameof(ClosedBusiness));
        RaisePropertyChanged(nameof(ShowOpenDot));
        RaisePropertyChanged(nameof(ShowCloseDot));
    }

    private async Task<Models.PosCashup?> AutoOpenCashlessAsync(string day)
    {
        try
        {
            var cs = await _saleRepo.GetOrCreateCashupAsync(day).ConfigureAwait(true);
            await new CashupDayService(_saleRepo, _saleTransport)
                .OpenAsync(cs, _session.AccessToken).ConfigureAwait(true);
            // _autoOpenedDay is set only after a successful open, so the guard above lets a failed
            // attempt run again.
            _autoOpenedDay = day;
            AppLog.Info("[CASHUP] cashless auto open day=" + day);
            return cs;
        }
        // Local-first: a sync hiccup must not block selling — retried on next refresh.
        catch (Exception ex) { AppLog.Error(ex.ToString()); return null; }
    }

    private async Task OpenBusinessAsync()
    {
        try
        {
            // Closes the more-menu before the dialog is shown.
            MoreMenuOpen = false;
            var day = BusinessDay.GetToday(Branch.CloseTime);
            // GetOrCreate means the cashup record may already exist even if the dialog is
            // cancelled on the next step.
            var cs = await _saleRepo.GetOrCreateCashupAsync(day).ConfigureAwait(true);
            var vm = new CashupOpenViewModel(cs);
            var win = new CashupOpenWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
            if (DialogChrome.Show(win) != true) return;
            await new CashupDayService(_saleRepo, _saleTransport)
                .OpenAsync(cs, _session.AccessToken).ConfigureAwait(true);
            // Flags are refreshed after the open is sent so the open and close indicators reflect
            // the new state.
            await RefreshBusinessFlagsAsync().ConfigureAwait(true);
            ShowNotice("Opened " + Money.FormatRm(cs.OpenAmountCash));
        }
        catch (Exception ex) { AppLog.Error(ex.ToString()); ShowNotice("Open failed"); }
    }

    private async Task CloseBusinessAsync()
    {
        try
        {
            MoreMenuOpen = false;
            var day = BusinessDay.GetToday(Branch.CloseTime);
            var cs = await _saleRepo.GetCashupAsync(day).ConfigureAwait(true);
            // Closing is refused unless the day's cashup counts as opened under the current
            // cashless setting.
            if (!CashupDayService.IsOpened(cs, _options.Cashless))
            {
                ShowNotice("Open business first");
                return;
            }

            // Sales are bounded by the branch open and close times for the single business day,
            // and a null result becomes an empty list.
            var bounds = BusinessDay.GetSalesCreatedRange(day, day, Branch.OpenTime, Branch.CloseTime);
            var sales = await _saleRepo.GetSalesAsync(bounds.Item1, bounds.Item2).ConfigureAwait(true) ?? new List<PosSale>();
            var vm = new CashupCloseViewModel(cs!, _options, Branch, sales);
            var win = new CashupCloseWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
            if (DialogChrome.Show(win) != true) return;
            // Order of steps: close the cashup, print the end-of-day summary if enabled, then
            // refresh the flags.
            await new CashupDayService(_saleRepo, _saleTransport)
                .CloseAsync(cs!, _session.AccessToken).ConfigureAwait(true);
            await PrintEodIfEnabledAsync(sales).ConfigureAwait(true);
            await RefreshBusinessFlagsAsync().ConfigureAwait(true);
            ShowNotice("Business closed");
        }
        catch (Exception ex) { AppLog.Error(ex.ToString()); ShowNotice("Close failed"); }
    }

    private async Task PrintEodIfEnabledAsync(IReadOnlyList<PosSale> sales)
    {
        // Nothing is printed unless the DailyPrintout option is on.
        if (!_options.DailyPrintout) return;
        // The printed date range comes from SaleListPrintDates.ForNow, not from the business-day
        // bounds used to query the sales.
        var (rangeFrom, rangeTo) = SaleListPrintDates.ForNow();
        await _print.PrintSummaryAsync(sales ?? Array.Empty<PosSale>(), rangeFrom, rangeTo, _options, Branch).ConfigureAwait(true);
    }

    // -- Table-screen actions ---------------------------------------------

    private async Task MoveToOutstandingAsync(TableSlotViewModel? slot)
    {
        // Requires the UseOutstanding option; the confirmation is asked before the table's order
        // is checked, and a missing or empty order ends silently.
        if (slot is null || !_options.UseOutstanding) return;
        if (!ConfirmDialog.Ask("Would you like to move this table order to Outstanding?", "Outstanding", "Yes", "No")) return;
        if (!_ordersByTable.TryGetValue(slot.TableId, out var tableOrder) || tableOrder.Items.Count == 0) return;

        var sourceTable = Floor.GetSourceTable(slot.TableId);
        if (sourceTable is null) return;
        // The clone gets Id 0 so it is stored as a new order instead of overwriting the table's
        // order.
        var clone = OrderJson.CloneOrder(tableOrder);
        clone.Id = 0;

        // StoredAt records local time as text, for example "2024-01-05 18:30:00".
        string openedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var ticket = new PosTicket
        {
            Kind = "outstanding",
            Name = slot.DisplayName,
            SourceTableId = sourceTable.Id,
            SourceTableName = slot.DisplayName,
            StoredAt = openedAt,
            Status = PosTicketStatus.Delivered,
            Order = clone,
        };
        // The ticket is inserted first so its id can be written into the clone's RefId before the
        // order is saved.
        await _local.AddTicketAsync(ticket).ConfigureAwait(true);
        clone.RefId = ticket.Id;
        clone.RefName = ticket.Name;
        // A daily number is issued from the "outstanding" sequence only when the copied order has
        // none.
        if (clone.DailyId <= 0)
            clone.DailyId = _dailySeq.Issue("outstanding");
        await _local.SaveTicketOrderAsync(ticket, clone).ConfigureAwait(true);
        // The source table is cancelled only after the ticket and its order are saved.
        await CancelSourceTableAfterMoveAsync(sourceTable.Id).ConfigureAwait(true);
        // Switches to the Outstanding tab and reloads it so the moved ticket is listed.
        SelectedTab = EnumTab.Outstanding;
        SyncTabs();
        await LoadTicketsForTabAsync().ConfigureAwait(true);
        ShowNotice("Moved to Outstanding: " + slot.DisplayName);
    }

    private async Task SeparateTablesAsync(TableSlotViewModel? slot)
    {
        if (slot is null) return;
        if (!_ordersByTable.TryGetValue(slot.TableId, out var fromOrder)) return;
        if (fromOrder.Items.Count == 0) return;
        // Continues only if some slot other than the source has IsEmpty false; otherwise the user
        // is told there is no destination.
        bool hasTargets = Floor.Sections.SelectMany(s => s.Columns).SelectMany(c => c.Slots)
            .Any(t => !t.IsEmpty && t.TableId != slot.TableId);
        if (!hasTargets)
        {
            ShowNotice("No destination table");
            return;
        }

        var win = new SeparateTableWindow(Floor, slot.TableId, fromOrder.Items)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // A cancelled dialog or an empty move list changes nothing.
        if (DialogChrome.Show(win) != true || win.Moves.Count == 0) return;

        var changed = new List<(PosTable Table, PosOrder Order)>();
        foreach (var move in win.Moves)
        {
            var toTable = Floor.GetSourceTable(move.TableId);
            // Moves to an unknown table or back to the source table are skipped.
            if (toTable is null || toTable.Id == slot.TableId) continue;

            bool createdNew = false;
            // A destination without an order gets a new one named after its display name, or its
            // name when that is blank, plus a daily number from the "order" sequence. createdNew
            // is passed to SeparateItems.
            if (!_ordersByTable.TryGetValue(toTable.Id, out var toOrder) || toOrder is null)
            {
                toOrder = _orders.CreateOrder(toTable.Id, string.IsNullOrWhiteSpace(toTable.DisplayName) ? toTable.Name : toTable.DisplayName);
                toOrder.DailyId = _dailySeq.Issue("order");
                createdNew = true;
            }
            TableOps.SeparateItems(fromOrder, toOrder, move.Items, createdNew, false);
            changed.Add((toTable, toOrder));
            // The cache is updated at once so a later move to the same table reuses this order.
            _ordersByTable[toTable.Id] = toOrder;
        }
        if (changed.Count == 0) return;

        // The source's lines are realigned and its totals recalculated before any destination is
        // saved.
        TableOps.ReAlignLines(fromOrder);
        _orders.Recalc(fromOrder, Branch, _options, EnumTab.Table, _resource.Items);
        // Each destination is saved, its floor snapshot is updated with the new amount and item
        // flag, and the change is broadcast.
        foreach (var (dest, destOrder) in changed)
        {
            TableOps.ReAlignLines(destOrder);
            _orders.Recalc(destOrder, Branch, _options, EnumTab.Table, _resource.Items);
            await _local.SaveTableOrderAsync(dest, destOrder).ConfigureAwait(true);
            Floor.ApplyOrderSnapshot(dest.Id, destOrder.AmountDue, destOrder.Items.Count > 0,
                destOrder.Created, destOrder.Id, destOrder.DailyId);
            _posSync.BroadcastSyncTable(dest, destOrder);
        }

        var fromTable = Floor.GetSourceTable(slot.TableId);
        if (fromTable is not null)
        {
            // A source emptied by the moves is cancelled instead of being saved with no items.
            if (fromOrder.Items.Count == 0)
            {
                await CancelSourceTableAfterMoveAsync(fromTable.Id).ConfigureAwait(true);
            }
            else
            {
                await _local.SaveTableOrderAsync(fromTable, fromOrder).ConfigureAwait(true);
                Floor.ApplyOrderSnapshot(fromTable.Id, fromOrder.AmountDue, true,
                    fromOrder.Created, fromOrder.Id, fromOrder.DailyId);
                _posSync.BroadcastSyncTable(fromTable, fromOrder);
            }
        }

        // The receipt is redrawn because the selected table's order may have lost items.
        RefreshReceipt();
        ShowNotice("Separated");
    }
}
