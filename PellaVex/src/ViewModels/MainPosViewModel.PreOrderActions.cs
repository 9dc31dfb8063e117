/*
 * Handles the staff actions on online pre-order ticket cards: cancelling a called rider,
 * confirming a QR payment, sending the confirmation, and completing or deleting an order. Each
 * card action first checks the card's own state and asks for confirmation. It then posts to an
 * /OnlinePreOrder endpoint with the session access token. Only on a successful response does it
 * update the card's PreOrderOnlineInfo and call RefreshOnline. Complete and delete drop the order
 * from the local maps whether or not the server call worked, and only log a warning on failure.
 * JsonString and JsonFlag read loosely typed fields from API responses.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel
{
    // 취소 = cancelDelivery: 기사 배정/호출만 풀고 주문은 그대로 둔다.
    private async Task CancelRiderAsync(TicketCardViewModel card)
    {
        // card?.Online is read before the null test, so info is null whenever card is. The guard
        // returns for a missing card, a ticket with no online info, or a card whose CanCancelRider
        // is false.
        PreOrderOnlineInfo? info = card?.Online;
        if (card is null || info is null || !card.CanCancelRider)
        {
            return;
        }

        if (!ConfirmDialog.Ask(
                Tr("Cancel this rider? The order stays, and you can call a rider again.", "이 기사를 취소하시겠습니까? 주문은 그대로 남고, 기사를 다시 호출할 수 있습니다.", "要取消这位外送员吗？订单会保留，可以重新叫外送员。"),
                "Cancel Rider"))
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured UI context, which the following code needs
        // because it touches card, info and the notice.
        ApiResponse res = await _auth.Api.PostJsonAsync(
            "/OnlinePreOrder/cancelDelivery",
            new Dictionary<string, object?> { ["id"] = info.Sn },
            _session.AccessToken).ConfigureAwait(true);
        if (!res.Status)
        {
            // On failure, the server's error text is shown when there is one. PollDeliveryAsync is
            // then started without awaiting it, and the local delivery fields are left untouched.
            ShowNotice(string.IsNullOrWhiteSpace(res.Error) ? "Cancel failed" : res.Error);
            PollDeliveryAsync();
            return;
        }

        // The status the server returns wins. If the response has no delivery_status, JsonString
        // gives an empty string and CANCELED is assumed locally.
        string status = JsonString(res.Response, "delivery_status");
        info.DeliveryStatus = status.Length > 0 ? status : "CANCELED";
        // RiderCalled goes back to 0 only for a status that IsDeliveryFailedStatus accepts; for
        // any other status the called flag keeps its value.
        if (TicketCardViewModel.IsDeliveryFailedStatus(info.DeliveryStatus))
        {
            info.RiderCalled = 0;
        }

        // Driver name, phone, plate, distance and ETA are cleared, so the card stops showing the
        // released rider.
        info.DriverName = info.DriverPhone = info.DriverPlate = "";
        info.DriverDistanceM = info.DriverEtaMin = null;
        // Removing the order from _riderWaitAlerted resets its rider-wait alert state before any
        // new call.
        _riderWaitAlerted.Remove(info.Sn);

        ShowNotice(Tr(
            "Rider canceled. You can call a rider again.",
            "기사를 취소했습니다. 다시 호출할 수 있습니다.",
            "已取消外送员，可以重新叫外送员。"));
        card.RefreshOnline();
    }

    private async Task QrPayCheckAsync(TicketCardViewModel card)
    {
        PreOrderOnlineInfo? info = card?.Online;
        // Only cards with IsQrPending get past this point; the order is identified to the server
        // by p_sn.
        if (card is null || info is null || !card.IsQrPending)
        {
            return;
        }

        if (!ConfirmDialog.Ask(Tr("Confirm payment received?", "결제 확인(수령) 처리할까요?", "确认已收款吗？"), "QR Pay"))
        {
            return;
        }

        ApiResponse res = await _auth.Api.PostJsonAsync(
            "/OnlinePreOrder/markQrPaid",
            new Dictionary<string, object?> { ["p_sn"] = info.Sn },
            _session.AccessToken).ConfigureAwait(true);
        if (!res.Status)
        {
            ShowNotice("Update Failed");
            return;
        }

        // PayStatus is set locally to PAID rather than read back from the response.
        info.PayStatus = "PAID";
        ShowNotice("Payment confirmed");
        card.RefreshOnline();
    }

    private async Task SendWhatsAppAsync(TicketCardViewModel card)
    {
        PreOrderOnlineInfo? info = card?.Online;
        // A non-zero SentSms means the confirmation was already sent. After one success sets it to
        // 1, later calls return here without posting.
        if (card is null || info is null || info.SentSms != 0)
        {
            return;
        }

        if (!ConfirmDialog.Ask(Tr("Are you sure you confirm?", "진행하시겠습니까?", "你确定你确认"), "WhatsApp"))
        {
            return;
        }

        // Reports the confirmation with p_status Success; the local SentSms flag changes only if
        // this succeeds.
        ApiResponse res = await _auth.Api.PostJsonAsync(
            "/OnlinePreOrder/confirm",
            new Dictionary<string, object?> { ["p_sn"] = info.Sn, ["p_status"] = "Success" },
            _session.AccessToken).ConfigureAwait(true);
        if (!res.Status)
        {
            ShowNotice("Update Failed");
            return;
        }

        info.SentSms = 1;
        ShowNotice("Updated");
        card.RefreshOnline();
        // Besides the card refresh, the whole pre-order list is reloaded; that task is not
        // awaited.
        RefreshPreOrderOnlineAsync();
    }

    private async Task CompleteOnlinePreOrderAsync(int sn)
    {
        // PutFormQuietAsync reports only success or failure, and a failure here is just logged.
        if (!await PutFormQuietAsync("/OnlinePreOrder/status",
                [
                    new KeyValuePair<string, string>("p_sn", sn.ToString(CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("p_status", "COMPLETED")
                ]).ConfigureAwait(true))
        {
            AppLog.Warn($"[PREORDER] COMPLETED failed #{sn}");
        }
        // The order leaves _preOrderOnline even when the PUT failed. Unlike in
        // DeleteOnlinePreOrderAsync, _preOrderKeys keeps its entry.
        _preOrderOnline.Remove(sn);
    }

    private async Task DeleteOnlinePreOrderAsync(int sn)
    {
        ApiResponse res = await _auth.Api.DeleteJsonAsync(
                "/OnlinePreOrder",
                new Dictionary<string, string> { ["p_sn"] = sn.ToString(CultureInfo.InvariantCulture) },
                _session.AccessToken)
            .ConfigureAwait(true);
        if (!res.Status)
        {
            AppLog.Warn($"[PREORDER] delete failed #{sn}: {res.Error}");
        }

        // Both local maps drop the order regardless of res.Status.
        _preOrderOnline.Remove(sn);
        _preOrderKeys.Remove(sn);
    }

    private static string JsonString(System.Text.Json.JsonElement obj, string name)
    {
        // Returns an empty string when obj is not a JSON object or has no property with this exact
        // name.
        if (obj.ValueKind != System.Text.Json.JsonValueKind.Object || !obj.TryGetProperty(name, out System.Text.Json.JsonElement value))
        {
            return "";
        }
        // Strings return their value and numbers return their raw JSON text, so 12 gives "12" and
        // 1.50 stays "1.50". Booleans, null, arrays and objects all give an empty string.
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => value.GetString() ?? "",
            System.Text.Json.JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };
    }

    private static bool JsonFlag(System.Text.Json.JsonElement obj, string name)
    {
        string v = JsonString(obj, name);
        // True for any non-empty text other than exactly "0". For example, 1 or "Y" give true,
        // while 0, "0", a missing field, null or a JSON boolean give false; "0.0" or the string
        // "false" give true because only "0" is tested.
        return v.Length > 0 && v != "0";
    }

    private static readonly TimeSpan QrOrderPrintTimeout = TimeSpan.FromSeconds(120);
}
