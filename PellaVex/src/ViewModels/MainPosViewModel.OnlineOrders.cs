/*
 * Imports online pre-orders as local tickets, polls the server for QR order, pre-order,
 * reservation and local error counts, and exposes the main screen's commands and computed flags. A
 * pre-order row goes through CreatePreOrderAsync: duplicate serials are skipped, the order is
 * built from parsed item lines with the menu resolvers below, then recalculated and checked
 * against the online paid total. The ticket and its order are then saved, cached and printed, and
 * the remote status is updated last. The QR, pre-order and reservation refreshers run from polling
 * and update badge counts and sounds. Every remote form write goes through PutFormQuietAsync,
 * which turns a failed response into a generic notice and a false result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PellaVex;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    /// <summary>
    /// The commands have private setters, so only this class assigns them; views bind to them and
    /// read their CanExecute state.
    /// </summary>
    public RelayCommand OpenBusinessCommand { get; private set; }
    public RelayCommand CloseBusinessCommand { get; private set; }
    public RelayCommand CreateTicketCommand { get; private set; }
    public RelayCommand RefreshTicketsCommand { get; private set; }
    public RelayCommand RemoveEmptyTakeoutsCommand { get; private set; }
    public RelayCommand PreOrderHistoryCommand { get; private set; }
    public RelayCommand ReservationPrevCommand { get; private set; }
    public RelayCommand ReservationNextCommand { get; private set; }
    public RelayCommand NewReservationCommand { get; private set; }
    public RelayCommand<ReservationDayViewModel> SelectReservationDayCommand { get; private set; }
    public RelayCommand<ReservationListRowViewModel> SelectReservationRowCommand { get; private set; }
    public RelayCommand RefreshQueueCommand { get; private set; }
    public RelayCommand CallNextQueueCommand { get; private set; }
    public RelayCommand<QueueTicketRowViewModel> CancelQueueCommand { get; private set; }
    public RelayCommand<TicketCardViewModel> SelectTicketCommand { get; private set; }
    public RelayCommand<TicketCardViewModel> ToggleDeliveryCommand { get; private set; }
    public RelayCommand<TicketCardViewModel> CompleteTicketCommand { get; private set; }
    public RelayCommand PayCashCardCommand { get; private set; }
    public RelayCommand SystemOptionsCommand { get; private set; }
    public RelayCommand EinvoiceCommand { get; private set; }
    public RelayCommand MallReportCommand { get; private set; }
    public RelayCommand StaffAttendanceCommand { get; private set; }
    public RelayCommand StaffScheduleCommand { get; private set; }
    public RelayCommand ManageMenuCommand { get; private set; }
    public RelayCommand RelayoutTablesCommand { get; private set; }
    public RelayCommand EditTablesCommand { get; private set; }
    public RelayCommand EditZonesCommand { get; private set; }
    public RelayCommand RegisterCustomerCommand { get; private set; }
    public RelayCommand HolidaysCommand { get; private set; }
    public RelayCommand UpdatePosCommand { get; private set; }
    public RelayCommand TroubleshootingCommand { get; private set; }
    public RelayCommand CommandConsoleCommand { get; private set; }
    public RelayCommand LanguageCommand { get; private set; }
    public RelayCommand ClearPastDataCommand { get; private set; }
    public RelayCommand ShoppingMallCommand { get; private set; }
    public RelayCommand DualScreenCommand { get; private set; }
    public RelayCommand<TableSlotViewModel> MoveToOutstandingCommand { get; private set; }
    public RelayCommand<TableSlotViewModel> SeparateTablesCommand { get; private set; }
    public RelayCommand<TableSlotViewModel> SplitBillCommand { get; private set; }
    public RelayCommand<TableSlotViewModel> UndoSplitCommand { get; private set; }
    public RelayCommand<TableSlotViewModel> ReserveTableCommand { get; private set; }
    public RelayCommand<TableSlotViewModel> CancelReservationCommand { get; private set; }
    public RelayCommand ReloadCustomersCommand { get; private set; }
    public RelayCommand ReloadMenuCommand { get; private set; }
    public RelayCommand ReloadStaffsCommand { get; private set; }
    public RelayCommand<PosCustomer> SelectMemberCommand { get; private set; }
    public RelayCommand PayPrepaidCommand { get; private set; }
    public RelayCommand ExtraChargeCommand { get; private set; }
    public RelayCommand<TableSlotViewModel> SetPartySizeCommand { get; private set; }

    public bool HasMemberMatches => MemberMatches.Count > 0;
    public bool UsePrepaid => _options.UsePrepaid;
    public bool UsePartySize => _options.UsePartySize;
    public bool IsPrinting
    {
        get => _isPrinting;
        private set => SetProperty(ref _isPrinting, value);
    }

    public string MemberKeyword
    {
        get => _memberKeyword;
        set
        {
            // SetProperty returns false when the value is unchanged, so the member list is
            // filtered again only on a real change.
            if (!SetProperty(ref _memberKeyword, value))
            {
                return;
            }

            FilterMembers();
        }
    }

    /// <summary>
    /// The ticket tabs are SelectedTab values 1 through 6 inclusive; any other value shows the
    /// non-ticket views.
    /// </summary>
    public bool IsTicketTab => SelectedTab is >= 1 and <= 6;
    public bool HasTickets => Tickets.Count > 0;
    public bool HasReservationRows => ReservationRows.Count > 0;
    public bool NoReservationRows => ReservationRows.Count == 0;
    /// <summary>
    /// The invariant culture keeps the month name and year format the same whatever culture the
    /// machine uses.
    /// </summary>
    public string ReservationTitle => _reservationMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
    public bool CanCreateTicket => SelectedTab is EnumTab.Takeout or EnumTab.PreOrder or EnumTab.Delivery;
    public bool UseCashCard => _options.UseCashCardPayment;
    public int QueueWaitingCount => _queueWaiting;
    public int QueueCalledCount => _queueCalled;
    public bool HasQueueRows => QueueRows.Count > 0;
    public bool NoQueueRows => QueueRows.Count == 0;
    /// <summary>
    /// Tables and zones can be edited only while no table on the floor is occupied.
    /// </summary>
    public bool CanEditTables => !Floor.HasOccupiedTables;

    /// <summary>
    /// The null-conditional calls let this run before the commands are assigned; raising
    /// CanExecuteChanged makes bound buttons query their state again.
    /// </summary>
    private void RefreshTableEditCommands()
    {
        EditTablesCommand?.RaiseCanExecuteChanged();
        EditZonesCommand?.RaiseCanExecuteChanged();
    }
    public bool CanRelayoutTables => Floor.IsCustomMode;
    public string DualScreenLabel => MenuCaps($"{UiText.Tr("HOME.dual-screen")} {(DualScreenStore.IsDisabled() ? UiText.Tr("HOME.on") : UiText.Tr("HOME.off"))}");
    public string MoreTableLayoutText => $"{MenuCaps(UiText.Tr("HOME.table-layout"))}: {MenuCaps(Floor.IsCustomMode ? UiText.Tr("HOME.layout-custom") : UiText.Tr("HOME.layout-basic"))}";
    private static string MenuCaps(string value)
    {
        return value.ToUpperInvariant();
    }
    public string QueueKeyword
    {
        get => _queueKeyword;
        set
        {
            if (SetProperty(ref _queueKeyword, value))
            {
                ApplyQueueFilter();
            }
        }
    }
    public string QueueNotice { get => _queueNotice; private set => SetProperty(ref _queueNotice, value); }
    /// <summary>
    /// Any tab without its own label falls back to the takeout label.
    /// </summary>
    public string TicketCreateLabel => SelectedTab switch
    {
        EnumTab.Takeout => "NEW TAKEOUT",
        EnumTab.Queue => "NEW QUEUE",
        EnumTab.PreOrder => "NEW DELIVERY / PICKUP",
        EnumTab.Delivery => "NEW GRAB / FOODPANDA",
        _ => "NEW TAKEOUT",
    };

    /// <summary>
    /// The serial doubles as a duplicate guard: Add on _preOrderKeys returns false for a serial
    /// already imported, so that row is ignored. Rows with a serial of zero or less bypass the
    /// guard and are imported every time.
    /// </summary>
    private async Task CreatePreOrderAsync(OnlineOrderDraft row)
    {
        if (row.Sn > 0 && !_preOrderKeys.Add(row.Sn))
        {
            return;
        }

        RememberPreOrderOnline(row);
        // A blank contact name falls back to the reference text, so serial 42 with no name gives
        // the ticket name "PRE-ORDER42".
        var memberName = string.IsNullOrWhiteSpace(row.Name) ? $"PRE-ORDER{row.Sn}" : row.Name;
        var order = _orders.CreateOrder(row.Sn, $"PRE-ORDER{row.Sn}");
        order.Takeout = true;
        order.HasServiceCharge = 1;
        // The row's delivery fee starts as an extra charge and is cleared further down when the
        // fee also arrives as an item line, so it is not charged twice.
        order.ExtraCharge = (decimal)row.DeliveryFee;
        if (row.Sn > 0)
        {
            // The daily number wins when positive; with DailyNo 0 and Sn 42 the daily id becomes
            // 42.
            order.DailyId = row.DailyNo > 0 ? row.DailyNo : row.Sn;
        }

        var deliveryFeeItemId = DeliveryFee.ResolveItemId(row, Branch.DeliveryFeeItemId);
        var lines = OnlineOrderMapper.ParseItems(row.ItemsJson);
        // This lists lines that are neither the delivery-fee item nor found in the menu, by name
        // or by "#" plus the id (ItemId 99 with no name gives "#99"). Those lines are dropped from
        // the order below because BuildExternalItem returns null for them, so the notice and error
        // report are the only record of them.
        var unresolved = lines
            .Where(l => (deliveryFeeItemId <= 0 || l.ItemId != deliveryFeeItemId)
                        && _resource.Items.All(x => x.ResolvedId != l.ItemId))
            .Select(l => string.IsNullOrWhiteSpace(l.Name) ? $"#{l.ItemId}" : l.Name)
            .ToList();
        if (unresolved.Count > 0)
        {
            var note = $"PRE-ORDER #{row.Sn}: items not in POS menu: {string.Join(", ", unresolved)}";
            ShowNotice(note);
            ErrorReporter.Post($"[PreOrder] menu_missing sn={row.Sn} {note}");
        }
        foreach (var line in lines)
        {
            // The delivery-fee line is built with the branch tax settings; every other line goes
            // through the menu lookup, and null results are skipped.
            PosOrderItem? item = deliveryFeeItemId > 0 && line.ItemId == deliveryFeeItemId
                ? BuildDeliveryFeeItem(line)
                : BuildExternalItem(line, takeout: true);
            if (item is not null)
            {
                order.Items.Add(item);
            }
        }
        if (DeliveryFee.HasDeliveryFee(order.Items))
        {
            order.ExtraCharge = 0;
        }

        // Totals are recalculated under pre-order rules before the paid total is compared, because
        // the comparison reads AmountDue.
        _orders.Recalc(order, Branch, _options, EnumTab.PreOrder, _resource.Items);
        order.Updated = false;
        // The online grand total is stored by serial only when the serial is positive and a total
        // was parsed from the order JSON; CheckOnlineTotalMismatch looks it up later by parsing
        // the serial out of RefName.
        var onlineTotal = DeliveryFee.OnlineGrandTotal(row.OrderJson);
        if (row.Sn > 0 && onlineTotal is { } ot)
        {
            _preOrderOnlineGrandTotal[row.Sn] = ot;
        }

        // The "import" argument only tags the log, report and notice text.
        CheckOnlineTotalMismatch(order, "import");

        var ticket = new PosTicket
        {
            Kind = "preorder",
            Name = memberName,
            Phone = row.Phone,
            ContactName = row.Name,
            OrderSn = row.Sn,
            StoredAt = row.Memo,
            Status = 1,
            Order = order
        };
        // RefId is copied from ticket.Id once AddTicketAsync has finished, and the order is saved
        // in a second call after RefId and RefName are set.
        await _local.AddTicketAsync(ticket).ConfigureAwait(true);
        order.RefId = ticket.Id;
        order.RefName = $"PRE-ORDER{row.Sn}";
        await _local.SaveTicketOrderAsync(ticket, order).ConfigureAwait(true);
        // The cache key pairs the ticket kind with its id, so tickets of different kinds that
        // share an id do not collide.
        _ordersByTicket[("preorder", ticket.Id)] = order;
        // A card is added only while the pre-order tab is showing; on other tabs the ticket exists
        // only in storage and the cache.
        if (SelectedTab == EnumTab.PreOrder)
        {
            var card = new TicketCardViewModel(ticket);
            Tickets.Add(card);
            RaisePropertyChanged(nameof(HasTickets));
            AttachPreOrderOnline();
        }

        // A print failure is only logged, so the ticket still stays saved and the remote status
        // update below still runs.
        try
        {
            await _print.PrintUpdatedOrderAsync(order, _resource.Items, _options, Branch, EnumTab.PreOrder).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Error("[PRINT] pre-order: " + ex.Message);
        }

        // Only pre-order rows still in APPLY status with a positive serial are moved to ORDER on
        // the server. If that call fails, a notice appears but the local import stays.
        if (string.Equals(row.Type, "preorder", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(row.Status, "APPLY", StringComparison.OrdinalIgnoreCase) &&
            row.Sn > 0)
        {
            await PutFormQuietAsync("/OnlinePreOrder/status", new[] {
                new KeyValuePair<string, string>("p_sn", row.Sn.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("p_status", "ORDER") }).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// When the fee item is missing from the menu, an empty name is passed; the branch tax rate and
    /// its price-inclusive flag decide the fee's tax.
    /// </summary>
    private PosOrderItem? BuildDeliveryFeeItem(ExternalLine line)
    {
        var src = _resource.Items.FirstOrDefault(x => x.ResolvedId == line.ItemId);
        return DeliveryFee.BuildItem(line, src?.ResolvedName ?? "", (decimal)Branch.Sst, Branch.SstWithPrice);
    }

    /// <summary>
    /// For RefName "PRE-ORDER42", the serial 42 is parsed and its stored online total is compared
    /// with the rounded amount due. The method returns null when the name has another prefix, the
    /// suffix is not an integer, no online total is stored, or DescribeMismatch finds no
    /// difference. Otherwise it logs, reports, shows a notice and returns the description.
    /// </summary>
    private string? CheckOnlineTotalMismatch(PosOrder order, string when)
    {
        var refName = order.RefName ?? "";
        if (!refName.StartsWith("PRE-ORDER", StringComparison.Ordinal) ||
            !int.TryParse(refName.Substring("PRE-ORDER".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sn) ||
            !_preOrderOnlineGrandTotal.TryGetValue(sn, out var online))
        {
            return null;
        }

        var s = DeliveryFee.DescribeMismatch(online, OrderCalc.GetRoundedDue(order.AmountDue));
        if (s is not null)
        {
            AppLog.Warn($"[PreOrder] online_total_mismatch {when} {refName} {s}");
            ErrorReporter.Post($"[PreOrder] online_total_mismatch {when} {refName} {s}");
            ShowNotice($"{refName}: online paid total differs from POS total ({s})");
        }

        return s;
    }
    /// <summary>
    /// Unknown menu ids yield null. The menu name is replaced by the online name only when that
    /// name carries the takeaway mark.
    /// </summary>
    private PosOrderItem? BuildExternalItem(ExternalLine line, bool takeout)
    {
        var src = _resource.Items.FirstOrDefault(x => x.ResolvedId == line.ItemId);
        if (src is null) return null;
        var item = _orders.CreateOrderItem(src, Branch, line.Count, takeout);
        if (TakeawayMark.IsMarked(line.Name))
        {
            item.Name = line.Name;
        }
        // The discount, options, selections, flavors and memo from the online line override what
        // the menu item would give.
        item.AmountDis = line.AmountDis;
        item.Option = line.Option;
        item.Selections = line.Selections;
        item.Flavors = line.Flavors;
        item.Memo = line.Memo;
        // An add-on whose id is not in the menu is skipped without a notice, unlike unresolved
        // main items.
        foreach (var rawAddon in line.Addons)
        {
            var add = _resource.Items.FirstOrDefault(x => x.ResolvedId == rawAddon.ItemId);
            if (add is null) continue;
            item.Addons.Add(_orders.CreateAddonItem(add, Branch, rawAddon.Count));
        }
        return item;
    }

    /// <summary>
    /// Both helpers call the IPosSyncHost implementations through an interface cast.
    /// </summary>
    private PosOrder GetOrCreateTableOrder(PosTable table) =>
        ((IPosSyncHost)this).GetOrCreateOrder(table);

    private Task PersistTableOrderIncomingAsync(PosTable table, PosOrder order) =>
        ((IPosSyncHost)this).PersistIncomingTableAsync(table, order);

    /// <summary>
    /// The error count is refreshed on every poll, and QR work only when the QR menu is enabled.
    /// PrintPendingQrOrdersAsync is started without await, so the count refresh does not wait for
    /// printing.
    /// </summary>
    private async Task PollOnlineAsync()
    {
        await RefreshErrorCountAsync();
        if (_options.UseQrMenu)
        {
            PrintPendingQrOrdersAsync();
            await RefreshQrOrderCountAsync();
        }
    }

    private async Task RefreshQrOrderCountAsync()
    {
        var res = await _auth.Api.GetAsync("/OnlineOrder/count", _session.AccessToken);
        if (!res.Status) return;
        QrOrderCount = res.TotalRows;
        // The chime plays only in manual mode; in auto mode a pending count opens the popup
        // instead.
        if (QrOrderCount > 0 && !_options.AutoQrOrder)
        {
            _audio.Play("online_order");
        }
        // _autoQrRunning stops a later poll from opening a second popup while one is still
        // running, and the finally block clears it even when the popup throws.
        if (_options.AutoQrOrder && QrOrderCount > 0 && !_autoQrRunning)
        {
            _autoQrRunning = true;
            try { await PopupQrOrdersAsync(isAuto: true); }
            catch (Exception ex) { AppLog.Error("[QR] auto: " + ex.Message); }
            finally { _autoQrRunning = false; }
        }
    }

    private async Task RefreshPreOrderCountAsync()
    {
        var res = await _auth.Api.GetAsync("/OnlinePreOrder/count", _session.AccessToken);
        if (!res.Status)
        {
            return;
        }

        // The delivery sound plays on every refresh that finds pending pre-orders, not only when
        // the count changes.
        PreOrderCount = res.TotalRows;
        if (PreOrderCount > 0)
        {
            _audio.Play("delivery");
        }
    }

    private async Task RefreshReservationAlarmAsync()
    {
        try
        {
            var countRes = await _auth.Api.GetAsync("/reservation/count", _session.AccessToken);
            var lastRes = await _auth.Api.GetAsync("/reservation/last", _session.AccessToken);
            // A failed call counts as zero. ApplyTick decides from the pending count and latest
            // update serial whether to chime, and the badge takes its count from the alarm object
            // rather than the raw response.
            var pending = countRes.Status ? countRes.TotalRows : 0;
            var updateSn = lastRes.Status ? lastRes.TotalRows : 0;
            var playChime = _reservationAlarm.ApplyTick(pending, updateSn);
            ReservationCount = _reservationAlarm.BadgeCount;
            if (playChime)
            {
                _audio.Play("reservation");
                ShowNotice("You have a new reservation.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("[RESERVE] alarm: " + ex.Message);
        }
    }

    private async Task RefreshErrorCountAsync(bool playIfUnread = false)
    {
        UnreadErrorCount = await _local.GetUnreadErrorCountAsync();
        // Only PersistSystemErrorAsync asks for the sound, so recording a new error chimes while
        // routine polls stay silent.
        if (playIfUnread && UnreadErrorCount > 0)
        {
            _audio.PlayPrintError();
        }
    }

    private async Task PersistSystemErrorAsync(string error)
    {
        await _local.AddErrorAsync(error).ConfigureAwait(true);
        await RefreshErrorCountAsync(playIfUnread: true).ConfigureAwait(true);
    }
    private async Task CancelOnlineAsync(string path, int sn)
    {
        await PutFormQuietAsync(path, new[] { new KeyValuePair<string, string>("p_sn", sn.ToString(CultureInfo.InvariantCulture)) });
    }

    /// <summary>
    /// The serials are sent as one comma-joined field, for example "3,7,9". An empty list skips the
    /// call, and the badge is zeroed only when the server accepts the write.
    /// </summary>
    private async Task PutQrOrdersDoneAsync(IReadOnlyList<OnlineOrderDraft> rows)
    {
        if (rows.Count == 0) return;
        var snList = string.Join(",", rows.Select(x => x.Sn.ToString(CultureInfo.InvariantCulture)));
        var ok = await PutFormQuietAsync("/OnlineOrder/done", new[] {
            new KeyValuePair<string, string>("p_sns", snList) });
        if (ok)
        {
            QrOrderCount = 0;
        }
    }

    /// <summary>
    /// Every failure shows the same generic notice. The bool lets callers such as
    /// PutQrOrdersDoneAsync act only on success, while others ignore it.
    /// </summary>
    private async Task<bool> PutFormQuietAsync(string path, IEnumerable<KeyValuePair<string, string>> fields)
    {
        var res = await _auth.Api.PutFormAsync(path, fields, _session.AccessToken);
        if (!res.Status)
        {
            ShowNotice("Error update!!");
            return false;
        }
        return true;
    }
}
