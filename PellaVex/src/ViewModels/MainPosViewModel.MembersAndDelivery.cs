/*
 * Handles the point-of-sale work around customers and delivery: the waiting queue, member search
 * and discounts, prepaid and points updates after a sale, reloads of customers, staff and menus,
 * extra charges and party size, and online pre-order delivery tracking. Delivery state lives in
 * the shared _preOrderOnline cache, keyed by order serial. RememberPreOrderOnline and
 * RefreshPreOrderOnlineAsync fill it, AttachPreOrderOnline links it to ticket cards, and
 * PollDeliveryAsync refreshes it on each timer tick. Polling drives status-change notices, the
 * auto-cancel after 10 minutes in ASSIGNING_DRIVER, and one ring per waiting order, tracked in
 * _riderWaitAlerted. InitPreOrderDelivery must run before the delivery commands are bound, because
 * they stay null until it does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

using PellaVex.Helpers;
using PellaVex.Services;
using PellaVex.Views;
using PellaVex.Models;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    private async Task CancelQueueAsync(QueueTicketRowViewModel row)
    {
        // Only rows that allow cancelling, and only after the user confirms, reach the server.
        if (row is null || !row.CanCancel) return;
        if (!ConfirmDialog.Ask("Cancel this ticket?", "Queue", "Yes", "No")) return;
        try
        {
            // The serial number is formatted with the invariant culture, so the form value does
            // not change with the machine's locale.
            var response = await _auth.Api.PostFormAsync("/queue/setCancelled", [new("ticket_sn", row.Sn.ToString(CultureInfo.InvariantCulture))], _session.AccessToken);
            if (!response.Status) { ShowNotice("Update failed"); return; }
            ShowNotice("Cancelled");
            // The queue is reloaded from the server rather than edited locally, so the list shows
            // the server's view of the ticket.
            await LoadQueueAsync();
        }
        catch (Exception ex)
        {
            ShowNotice(ex.Message);
        }
    }

    private void ApplyQueueFilter()
    {
        // A null or blank keyword becomes empty, and an empty keyword lets every row from
        // _queueAll through.
        var kw = (_queueKeyword ?? "").Trim().ToLowerInvariant();
        QueueRows.Clear();
        foreach (var row in _queueAll)
        {
            // A row is kept if the keyword appears in its ticket code, its phone, or the digits of
            // its sequence number. For example, keyword "12" matches Seq 112.
            if (kw.Length > 0 && !row.TicketCode.Contains(kw, StringComparison.OrdinalIgnoreCase)
                && !row.Phone.Contains(kw, StringComparison.OrdinalIgnoreCase)
                && !row.Seq.ToString(CultureInfo.InvariantCulture).Contains(kw, StringComparison.Ordinal)) continue;
            QueueRows.Add(row);
        }
        // QueueRows is rebuilt in place, so these derived properties are raised for bindings to
        // read them again.
        RaisePropertyChanged(nameof(HasQueueRows));
        RaisePropertyChanged(nameof(NoQueueRows));
        RaisePropertyChanged(nameof(QueueWaitingCount));
        RaisePropertyChanged(nameof(QueueCalledCount));
    }

    private static List<PosQueueTicket> ParseQueue(JsonElement response)
    {
        // A non-array response, or a deserialize that yields null, gives an empty list instead of
        // failing.
        if (response.ValueKind != JsonValueKind.Array) return [];
        return JsonSerializer.Deserialize<List<PosQueueTicket>>(response.GetRawText(), JsonOptions.Default) ?? [];
    }

    private static QueueTicketRowViewModel ToQueueRow(PosQueueTicket row)
    {
        // The status is lowercased for the comparisons below. Called tickets show their called
        // time when one is present; all others show the creation time.
        var status = (row.Status ?? "").ToLowerInvariant();
        var timeSource = status == "called" && !string.IsNullOrWhiteSpace(row.CalledAt) ? row.CalledAt : row.CreatedAt;
        var timeText = timeSource;
        // Parsing tries the invariant culture first and then the current culture. If both fail,
        // the raw text is shown unchanged. A parsed time such as 14:05:33 displays as "14:05".
        if (DateTime.TryParse(timeSource, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at)
            || DateTime.TryParse(timeSource, out at))
            timeText = at.ToString("HH:mm", CultureInfo.InvariantCulture);

        return new QueueTicketRowViewModel
        {
            Sn = row.Sn,
            Seq = row.Seq,
            TicketCode = row.TicketCode,
            PartySize = row.PartySize.ToString(CultureInfo.InvariantCulture),
            Phone = row.Phone,
            TimeText = timeText,
            Status = status,
            StatusLabel = status switch
            {
                "waiting" => "Waiting",
                "called" => "Called",
                "cancelled" => "Cancelled",
                _ => row.Status ?? "",
            },
            StatusBrush = status switch
            {
                "waiting" => "#F59E0B",
                "called" => "#2563EB",
                _ => "#94A3B8",
            },
        };
    }

    private void FilterMembers()
    {
        MemberMatches.Clear();
        // MemberMatches is rebuilt from the full customer list on each keyword change.
        foreach (var customer in MemberSearch.Filter(_customers, _memberKeyword))
            MemberMatches.Add(customer);
        RaisePropertyChanged(nameof(HasMemberMatches));

        // If AutoSelect picks a customer, selection runs at once, and that opens the discount
        // dialog without a click.
        var auto = MemberSearch.AutoSelect(MemberMatches.ToList(), _memberKeyword);
        if (auto is not null) OnSelectMember(auto);
    }

    private void OnSelectMember(PosCustomer customer)
    {
        if (customer is null) return;
        // An existing order with items is required. The order is never created here.
        var order = GetCurrentOrder(create: false);
        if (order is null || order.Items.Count == 0)
        {
            ShowNotice("Please Order first!!");
            return;
        }

        var discountWindow = new CustomerDiscountWindow(customer);
        // Cancelling the discount dialog leaves both the order and the selected customer
        // unchanged.
        if (DialogChrome.Show(discountWindow) != true) return;

        // _selectedCustomer is read later by AfterPaidCustomerAsync for points and prepaid
        // updates.
        _selectedCustomer = customer;
        order.DisBarcode = customer.Barcode;
        foreach (var discount in discountWindow.Result)
        {
            TableOps.AddDiscount(order, discount.Name, discount.DisValue, discount.DisType, discount.Extra);
            // The point fields are copied to the last discount entry with the same name. If no
            // entry has that name, nothing is copied.
            var applied = order.DiscountData.LastOrDefault(x => x.Name == discount.Name);
            if (applied is not null)
            {
                applied.AmountPoints = discount.AmountPoints;
                applied.AmountDis = discount.AmountDis;
            }
        }

        // Totals are recalculated once, after all discounts are added. The search state is then
        // cleared to close the match list.
        RecalcCurrent(order);
        MemberKeyword = "";
        MemberMatches.Clear();
        RaisePropertyChanged(nameof(HasMemberMatches));
    }

    private PaymentPayData PromptPrepaid(decimal amountDue)
    {
        var window = new PaymentPrepaidWindow(_customers, amountDue);
        // Returns null when the dialog is dismissed or yields no result. Otherwise it records the
        // chosen customer for the deduction after payment.
        if (DialogChrome.Show(window) != true || window.Result is null) return null;
        _selectedCustomer = window.Customer;
        return window.Result;
    }

    private async Task AfterPaidCustomerAsync(PosOrder order, PosSale sale, string paymentMethod, PaymentPayData payData)
    {
        // The prepaid balance is reduced locally first, and the tendered amount is then posted as
        // a negative with state "use". For example, 12.50 tendered sends p_amount "-12.50".
        if (paymentMethod == "Prepaid" && _selectedCustomer is not null)
        {
            _selectedCustomer.Prepaid -= (double)payData.AmountTendered;
            try
            {
                await _auth.Api.PostFormAsync("/Customers/prepaid",
                [
                    new("p_barcode", _selectedCustomer.Barcode),
                    new("p_person_id", _selectedCustomer.PersonId.ToString(CultureInfo.InvariantCulture)),
                    new("p_amount", (-payData.AmountTendered).ToString(CultureInfo.InvariantCulture)),
                    new("p_state", "use"),
                ], _session.AccessToken);
            }
            catch (Exception ex) { AppLog.Error("[Prepaid] " + ex.Message); }
        }

        foreach (var discount in order.DiscountData)
        {
            // Only RewardsPoints and Redeem discounts change points. The customer comes from the
            // barcode stored in Extra, or else from the selected customer; if neither exists, the
            // entry is skipped.
            if (discount.Name is not ("RewardsPoints" or "Redeem")) continue;
            var target = _customers.FirstOrDefault(x => x.Barcode == discount.Extra) ?? _selectedCustomer;
            if (target is null) continue;

            // RewardsPoints sends reason "Earn Points" with status IN, and Redeem sends "Redeem
            // Points" with status DIS.
            bool add = discount.Name == "RewardsPoints";
            decimal delta = add ? discount.DisValue : discount.DisValue;
            try
            {
                await _auth.Api.PutFormAsync("/Customers/points",
                [
                    new("p_person_id", target.PersonId.ToString(CultureInfo.InvariantCulture)),
                    new("p_amount", delta.ToString(CultureInfo.InvariantCulture)),
                    new("p_reason", add ? "Earn Points" : "Redeem Points"),
                    new("p_barcode", target.Barcode),
                    new("p_status", add ? "IN" : "DIS"),
                    new("p_amount_due", sale.AmountDue.ToString(CultureInfo.InvariantCulture)),
                    new("p_dis_type", discount.DisType),
                    new("p_dis_value", discount.DisValue.ToString(CultureInfo.InvariantCulture)),
                    new("p_sale_id", sale.SaleId.ToString(CultureInfo.InvariantCulture)),
                ], _session.AccessToken);
            }
            catch (Exception ex) { AppLog.Error("[Points] " + ex.Message); }
        }

        // Clearing the selection keeps the next sale from using this customer.
        _selectedCustomer = null;
    }

    private async Task LoadCustomersAsync(bool notice = false)
    {
        try
        {
            // The list is cleared only after the request returns. A thrown request keeps the old
            // customers, while a failed status leaves the list empty.
            var response = await _auth.Api.GetAsync("/Customers", _session.AccessToken);
            _customers.Clear();
            if (response.Status && response.Response.ValueKind == JsonValueKind.Array)
            {
                var rows = JsonSerializer.Deserialize<List<PosCustomer>>(response.Response.GetRawText(), JsonOptions.Default) ?? [];
                _customers.AddRange(rows);
            }
            if (notice) ShowNotice($"{_customers.Count} customers");
        }
        catch (Exception ex)
        {
            AppLog.Error("[Customers] " + ex.Message);
            if (notice) ShowNotice(ex.Message);
        }
    }

    private async Task LoadSellersAsync(bool notice = false)
    {
        try
        {
            // The staff list is fetched before Sellers is touched, so an exception leaves the
            // current entries in place.
            var items = await LoadOrderCancelStaffsAsync();
            Sellers.Clear();
            // A placeholder with PersonId 0 always sits first, ahead of the real staff.
            Sellers.Add(new OrderCancelStaff { PersonId = 0, Name = "Select staff" });
            foreach (var staff in items) Sellers.Add(staff);
            if (notice) ShowNotice($"{items.Count} staffs");
        }
        catch (Exception ex)
        {
            AppLog.Error("[Staff] " + ex.Message);
        }
    }

    private async Task<bool> ReloadMenusAsync()
    {
        try
        {
            // A new service is created per reload. On failure _resource is kept and false is
            // returned so the caller can react.
            var menuService = new MenuResourceService(_auth.Api, _session);
            var result = await menuService.LoadAsync();
            if (!result.Success)
            {
                ShowNotice(result.Error ?? "Menu sync failed");
                return false;
            }
            // The resource is replaced before BuildMenus, which is called next.
            _resource = result.Resource;
            BuildMenus();
            ShowNotice("Menus reloaded");
            return true;
        }
        catch (Exception ex)
        {
            ShowNotice(ex.Message);
            return false;
        }
    }

    private void OpenExtraCharge()
    {
        var order = GetCurrentOrder(create: false);
        if (order is null) return;
        var pad = new NumberPadWindow("Extra charge");
        if (DialogChrome.Show(pad) != true || pad.Result is null) return;
        // The entered value replaces any earlier extra charge; it is not added to it.
        order.ExtraCharge = pad.Result.Value;
        RecalcCurrent(order);
    }

    private void SetPartySize(TableSlotViewModel slot)
    {
        // Does nothing unless party size is enabled.
        if (slot is null || !UsePartySize) return;
        var pad = new NumberPadWindow("Party size");
        if (DialogChrome.Show(pad) != true || pad.Result is null) return;

        // The pad value is truncated to an integer, so 3.7 becomes 3.
        var size = (int)pad.Result.Value;
        var tableSource = Floor.GetSourceTable(slot.TableId);
        if (tableSource is not null)
        {
            tableSource.PartySize = size;
            // The local writes are started without awaiting, so the UI updates immediately.
            _ = _local.UpdateTableMetaAsync(tableSource);
        }

        // Uses the table's own order if it has one, and otherwise the current order.
        var order = GetOrderForTable(slot.TableId) ?? GetCurrentOrder(create: false);
        if (order is not null)
        {
            order.PartySize = size;
            // Only orders already stored locally, with Id > 0, are written back.
            if (order.Id > 0) _ = _local.UpdateOrderAsync(order);
        }

        Floor.RebuildSlots();
        ShowNotice($"Pax {size}");
    }

    /// <summary>
    /// Assigned in InitPreOrderDelivery and null until then.
    /// </summary>
    public RelayCommand<TicketCardViewModel> CallRiderCommand { get; private set; }
    public RelayCommand<TicketCardViewModel> CancelRiderCommand { get; private set; }
    public RelayCommand<TicketCardViewModel> QrPayCheckCommand { get; private set; }
    public RelayCommand<TicketCardViewModel> SendWhatsAppCommand { get; private set; }

    private void InitPreOrderDelivery()
    {
        // Each command starts its async handler without awaiting it.
        CallRiderCommand = new RelayCommand<TicketCardViewModel>(card => _ = CallRiderAsync(card));
        CancelRiderCommand = new RelayCommand<TicketCardViewModel>(card => _ = CancelRiderAsync(card));
        QrPayCheckCommand = new RelayCommand<TicketCardViewModel>(card => _ = QrPayCheckAsync(card));
        SendWhatsAppCommand = new RelayCommand<TicketCardViewModel>(card => _ = SendWhatsAppAsync(card));
        _deliveryTimer.Tick += (_, _) => _ = PollDeliveryAsync();
        // The poll handler is always attached, but the timer only starts when pre-orders are
        // enabled.
        if (_options.UsePreOrder) _deliveryTimer.Start();
    }

    /// <summary>
    /// Reads the saved language on every access, so a language change takes effect on the next
    /// message.
    /// </summary>
    private static string Lang => UiText.LoadSavedLang();

    private static string Tr(string en, string ko, string cn)
    {
        var lang = Lang;
        // Only "ko" and "cn" pick a translation; any other value falls back to English.
        if (lang == "ko") return ko;
        if (lang == "cn") return cn;
        return en;
    }

    private void RememberPreOrderOnline(OnlineOrderDraft row)
    {
        // Serials of zero or less are ignored, and an already cached serial keeps its first entry,
        // so later drafts do not overwrite it.
        if (row.Sn <= 0 || _preOrderOnline.ContainsKey(row.Sn)) return;
        _preOrderOnline[row.Sn] = new PreOrderOnlineInfo
        {
            Sn = row.Sn,
            Type = row.Type,
            Address = row.Address,
            Memo = row.Memo,
            DeliveryMemo = row.DeliveryMemo,
            Payment = row.Payment,
            PayStatus = row.PayStatus,
            SentSms = row.SentSms,
            DeliveryFee = row.DeliveryFee,
            RiderCalled = row.RiderCalled,
        };
    }

    /// <summary>이미 로드된 Ticket 카드에 캐시된 온라인 정보 주입.</summary>
    private void AttachPreOrderOnline()
    {
        foreach (var card in Tickets)
        {
            // Only pre-order cards with a positive order serial and a cached entry are updated.
            if (card.Kind != "preorder" || card.Ticket.OrderSn <= 0) continue;
            if (!_preOrderOnline.TryGetValue(card.Ticket.OrderSn, out var info)) continue;
            // A card already holding this exact instance is only refreshed. Otherwise the cached
            // instance is assigned, so later in-place updates reach the card.
            if (!ReferenceEquals(card.Online, info)) card.Online = info;
            else card.RefreshOnline();
        }
    }

    private void RefreshOnlineCards()
    {
        foreach (var card in Tickets)
            if (card.Online is not null) card.RefreshOnline();
    }

    private async Task RefreshPreOrderOnlineAsync()
    {
        if (!_options.UsePreOrder) return;
        var response = await _auth.Api.GetAsync("/OnlinePreOrder/load", _session.AccessToken);
        if (!response.Status) return;
        foreach (var info in ParseOnlineInfoRows(response.Response))
        {
            // Existing entries are updated in place with ApplyAll, so cards that hold the instance
            // see the new values; unknown serials are added.
            if (_preOrderOnline.TryGetValue(info.Sn, out var cached))
                cached.ApplyAll(info);
            else
                _preOrderOnline[info.Sn] = info;
        }
        AttachPreOrderOnline();
    }

    /// <summary>응답(배열) → PreOrderOnlineInfo 목록. 로드와 폴링이 같이 씀.</summary>
    private static List<PreOrderOnlineInfo> ParseOnlineInfoRows(JsonElement response)
    {
        // A non-array response or a parse error gives an empty list, and the error is logged as a
        // warning. Rows with serial zero or less are dropped, and each remaining row is
        // normalized.
        if (response.ValueKind != JsonValueKind.Array) return new();
        try
        {
            return (JsonSerializer.Deserialize<List<PreOrderOnlineInfo>>(response.GetRawText(), JsonOptions.Default) ?? [])
                .Where(x => x.Sn > 0)
                .Select(x => x.Normalize())
                .ToList();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[PREORDER] parse online info: " + ex.Message);
            return new();
        }
    }

    /// <summary>배달기사 호출 이후 / 완료·취소 이전.</summary>
    private static bool IsActiveDelivery(PreOrderOnlineInfo x)
        => x.Type == "delivery"
           && x.RiderCalled == 1
           && !TicketCardViewModel.IsDeliveryFinalStatus(x.DeliveryStatus);

    private async Task PollDeliveryAsync()
    {
        // The _deliveryPolling flag stops timer ticks and the poll started by CallRiderAsync from
        // overlapping. It is reset in finally, so a failed poll does not block later ones.
        if (_deliveryPolling) return;
        _deliveryPolling = true;
        try
        {
            // Only deliveries with a rider called and no final status are queried. When there are
            // none, no request is sent and the auto-cancel and alert checks are skipped.
            var ids = _preOrderOnline.Values.Where(IsActiveDelivery).Select(x => x.Sn).ToList();
            if (ids.Count > 0)
            {
                var response = await _auth.Api.PostJsonAsync("/OnlinePreOrder/deliveryStatus",
                    new Dictionary<string, object> { ["ids"] = ids }, _session.AccessToken, default, TimeSpan.FromSeconds(20));
                if (response.Status)
                {
                    foreach (var row in ParseOnlineInfoRows(response.Response))
                    {
                        // Rows for serials not in the cache are ignored. The old status is
                        // captured before ApplyDelivery so the transition can be detected.
                        if (!_preOrderOnline.TryGetValue(row.Sn, out var cached)) continue;
                        var prev = cached.DeliveryStatus ?? "";
                        cached.ApplyDelivery(row);
                        NotifyDeliveryTransition(cached, prev, cached.DeliveryStatus ?? "");
                    }
                }
                AutoCancelLongAssigning();
                AlertWaitingRider();
            }
            // Cards are refreshed even when nothing was polled, so local changes still appear.
            RefreshOnlineCards();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[DELIVERY] poll: " + ex.Message);
        }
        finally
        {
            _deliveryPolling = false;
        }
    }

    private void NotifyDeliveryTransition(PreOrderOnlineInfo info, string prev, string next)
    {
        // Nothing is announced when either status is empty or the status has not changed.
        if (prev.Length == 0 || next.Length == 0 || prev == next) return;

        // A return to ASSIGNING_DRIVER from ON_GOING or PICKED_UP means the rider dropped out. The
        // wait alert is cleared so the 10-minute ring can fire again.
        if (next == "ASSIGNING_DRIVER" && prev is ("ON_GOING" or "PICKED_UP"))
        {
            _riderWaitAlerted.Remove(info.Sn);
            _audio.Play("ring");
            ShowNotice(Tr($"Rider canceled. Finding another rider... (#{info.Sn})",
                $"배달기사가 취소했습니다. 다른 기사를 찾는 중입니다. (#{info.Sn})",
                $"外送员已取消，正在重新寻找外送员。(#{info.Sn})"));
            return;
        }

        // Rings only on entry into a failed status, not on each poll while it stays failed.
        if (TicketCardViewModel.IsDeliveryFailedStatus(next) && !TicketCardViewModel.IsDeliveryFailedStatus(prev))
        {
            _audio.Play("ring");
            ShowDeliveryFailedNotice(info.Sn);
        }
    }

    private void ShowDeliveryFailedNotice(int sn)
    {
        ShowNotice(Tr($"Delivery canceled. Please call rider again. (#{sn})",
            $"배달이 취소되었습니다. 기사를 다시 호출해 주세요. (#{sn})",
            $"配送已取消，请重新叫外送员。(#{sn})"));
    }

    /// <summary>배달 요청 시각부터 경과한 분. requested_at 파싱 실패는 null.</summary>
    private static int? WaitMinutes(PreOrderOnlineInfo x)
    {
        // Returns null for a blank or unparsable request time, and treats the parsed time as
        // local.
        if (string.IsNullOrWhiteSpace(x.DeliveryRequestedAt)
            || !DateTime.TryParse(x.DeliveryRequestedAt, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var at))
            return null;
        // Elapsed minutes are truncated, so a request 9 minutes 59 seconds old gives 9.
        return (int)(DateTime.Now - at).TotalMinutes;
    }

    private static bool IsAssigningTooLong(PreOrderOnlineInfo x)
    {
        // An unparsable request time yields null, and such an order never counts as waiting too
        // long.
        if (x.Type != "delivery" || x.RiderCalled != 1 || x.DeliveryStatus != "ASSIGNING_DRIVER") return false;
        var min = WaitMinutes(x);
        return min is not null && min >= 10;
    }

    /// <summary>배정중 상태로 10분 넘게 기다린 주문마다 ring 1회.</summary>
    private void AlertWaitingRider()
    {
        // HashSet.Add returns false for a serial already alerted, so each order rings once until
        // its serial is removed from _riderWaitAlerted.
        foreach (var info in _preOrderOnline.Values)
        {
            if (!IsAssigningTooLong(info)) continue;
            if (_riderWaitAlerted.Add(info.Sn))
                _audio.Play("ring");
        }
    }

    private void AutoCancelLongAssigning()
    {
        // Matching orders are copied to a list first, and then a cancel request is started for
        // each without awaiting.
        foreach (var info in _preOrderOnline.Values.Where(IsAssigningTooLong).ToList())
            _ = RequestAutoCancelAsync(info);
    }

    private async Task RequestAutoCancelAsync(PreOrderOnlineInfo info)
    {
        // Skipped when there is no delivery order id, or when a request for this serial is already
        // in flight. Polling calls this on every tick while the order stays in ASSIGNING_DRIVER.
        if (string.IsNullOrEmpty(info.DeliveryOrderId) || !_autoCancelPending.Add(info.Sn)) return;
        try
        {
            var response = await _auth.Api.PostJsonAsync("/OnlinePreOrder/autoCancelDelivery",
                new Dictionary<string, object> { ["id"] = info.Sn }, _session.AccessToken);
            if (!response.Status) return;
            // When the server reports the cancel was already done, the ring and notice are
            // suppressed, but local state is still updated.
            if (!JsonFlag(response.Response, "already_done"))
            {
                _audio.Play("ring");
                ShowDeliveryFailedNotice(info.Sn);
            }
            // Setting CANCELED and RiderCalled 0 removes the order from the active set, so it
            // leaves polling and the 10-minute checks.
            info.DeliveryStatus = "CANCELED";
            info.RiderCalled = 0;
            RefreshOnlineCards();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[DELIVERY] auto-cancel #{info.Sn}: {ex.Message}");
        }
        finally
        {
            // The pending mark is removed in every case, so a later poll can retry if the order is
            // still assigning.
            _autoCancelPending.Remove(info.Sn);
        }
    }

    private async Task CallRiderAsync(TicketCardViewModel card)
    {
        var info = card?.Online;
        // Requires a card with online info that currently allows calling a rider.
        if (card is null || info is null || !card.CanCallRider) return;
        var question = card.IsDeliveryFailed
            ? Tr("The previous delivery was canceled. Call a rider again?", "이전 배달이 취소되었습니다. 기사를 다시 호출하시겠습니까?", "之前的配送已取消，要重新叫外送员吗？")
            : Tr("Call delivery rider now?", "지금 배달기사를 호출하시겠습니까?", "现在要叫外送员吗？");
        if (!ConfirmDialog.Ask(question, "Delivery", "Yes", "No")) return;

        var response = await _auth.Api.PostJsonAsync("/OnlinePreOrder/assignRider",
            new Dictionary<string, object> { ["p_sn"] = info.Sn, ["p_rider_called"] = 1 }, _session.AccessToken);
        if (!response.Status)
        {
            // Shows the server's error text when there is one, and a fixed message otherwise.
            ShowNotice(string.IsNullOrWhiteSpace(response.Error) ? "Assign failed" : response.Error);
            return;
        }

        info.RiderCalled = 1;
        var status = JsonString(response.Response, "delivery_status");
        // If the response has no status, ASSIGNING_DRIVER is assumed. The order id is only
        // replaced when the response includes one.
        info.DeliveryStatus = status.Length > 0 ? status : "ASSIGNING_DRIVER";
        var deliveryOrderId = JsonString(response.Response, "delivery_order_id");
        if (deliveryOrderId.Length > 0) info.DeliveryOrderId = deliveryOrderId;
        // On a new request, the local request time is stamped, which starts the 10-minute clock.
        // Old driver details are cleared and the wait alert can fire again. When the server
        // reports already_called, these are kept.
        if (!JsonFlag(response.Response, "already_called"))
        {
            info.DeliveryRequestedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            info.DriverName = info.DriverPhone = info.DriverPlate = "";
            info.DriverEtaMin = info.DriverDistanceM = null;
            _riderWaitAlerted.Remove(info.Sn);
        }
        ShowNotice("Rider called");
        card.RefreshOnline();
        // Polls at once for the new status. The guard skips this if a poll is already running.
        _ = PollDeliveryAsync();
    }
}
