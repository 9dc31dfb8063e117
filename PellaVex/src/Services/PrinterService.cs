/*
 * Builds ESC/POS byte streams for kitchen slips, order slips, receipts, QR tickets, test prints
 * and daily summaries, then delivers them to the printer configured for a place ID, either over
 * USB or to a LAN host. LAN sends and USB kitchen sends go through a per-key task chain in _queue,
 * so jobs for one printer run strictly one after another. Each send gets a first attempt, one
 * automatic resend only when nothing was transmitted, and an optional user-confirmed third try. A
 * timer-driven keep-alive queues probes on the same per-host chains for LAN hosts that have been
 * idle. Probe and send outcomes update per-host status that listeners read through
 * LanProbeStatusChanged and GetLanProbeStatus.
 */
using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>LAN Device ID 6자리 하이픈(MAC) 또는 4옥텟 IPv4를 통합 지원하는 프린터 전송 서비스.</summary>
public sealed class PrinterService : IDisposable
{
    private readonly PrinterStore _store;
    private readonly IPrinterSender _sender;
    private readonly IPrinterAlert _alert;

    /// <summary>
    /// Tail task of the send chain for each lock key, either a LAN host string or "usb:{placeId}";
    /// a new job awaits the stored task and then replaces it. Kitchen slips, generic sends and
    /// keep-alive probes all share this chain.
    /// </summary>
    private readonly Dictionary<string, Task> _queue = new();
    private readonly object _queueLock = new();
    /// <summary>
    /// Unix-millisecond time of the last send attempt per LAN host; the keep-alive skips hosts used
    /// within the idle window.
    /// </summary>
    private readonly Dictionary<string, long> _lanHostLastUsedAt = new();
    /// <summary>
    /// Latest probe or send outcome per trimmed host, guarded by locking the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, LanProbeStatus> _lanProbeByHost = new();
    private readonly object _keepAliveLock = new();
    /// <summary>
    /// UTC time a kitchen slip job failure was last announced per order/place/purpose key, used to
    /// suppress repeats within KitchenSlipJobErrorDedupe.
    /// </summary>
    private readonly Dictionary<string, DateTime> _kitchenSlipJobErrorNotifiedAt = new();
    private System.Threading.Timer? _lanKeepAliveTimer;
    /// <summary>
    /// 1 while a timer callback is inside OnLanKeepAliveTimer, 0 otherwise; swapped with
    /// Interlocked so overlapping callbacks return at once.
    /// </summary>
    private int _keepAliveBusy;

    public const int LanKeepAliveDefaultSec = 30;
    public const int LanKeepAliveMinSec = 10;
    public const int LanKeepAliveMaxSec = 300;
    /// <summary>
    /// Interval and idle threshold are always set together to the same clamped value by
    /// ApplyLanKeepAliveConfig.
    /// </summary>
    private int _lanKeepAliveIntervalMs = LanKeepAliveDefaultSec * 1000;
    private int _lanKeepAliveIdleMs = LanKeepAliveDefaultSec * 1000;

    public event Action<string>? LanProbeStatusChanged;

    public PrinterService(PrinterStore store, IPrinterSender sender, IPrinterAlert? alert = null)
    {
        _store = store;
        _sender = sender;
        // With no alert supplied, SilentPrinterAlert is used, so every later _alert call needs no
        // null check.
        _alert = alert ?? new SilentPrinterAlert();
    }

    /// <summary>오류 목록(objErrorStack 등가). 앱 쪽에서 팝업에 표시.</summary>
    public Action<string>? ErrorLogged { get; set; }

    public List<PosPrinter> Printers => _store.Printers;

    public PosPrinter? GetPrinter(int placeId) => _store.Find(placeId);

    /// <summary>Electron getMacAddress — LAN Device ID(하이픈 MAC 또는 박스에 표시된 4옥텟 IPv4).</summary>
    public string GetMacAddress(int placeId) => GetPrinter(placeId)?.DeviceId?.Trim() ?? "";

    /// <summary>Electron getPrinterConnection — lan | usb</summary>
    public string GetPrinterConnection(int placeId)
    {
        var conn = GetPrinter(placeId)?.Connection;
        // Anything other than exactly "usb", including an unknown place or a null connection, is
        // treated as LAN.
        return conn == "usb" ? "usb" : "lan";
    }

    /// <summary>금전함(현금 서랍) 펄스. 명령은 placeId 1 프린터로 보낸다.</summary>
    public async Task<bool> OpenCashDrawerAsync()
    {
        // Builds the pulse with a plain builder, not the options-based encoder, and sends it to
        // the cashier place; send failures are only logged, so the method returns true either way.
        var b = new EscPosBuilder();
        b.Initialize();
        b.Drawer();
        try { await SendForPlaceAsync(EnumPlaceId.Cashier, b.Encode()).ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("[PRINT] drawer: " + ex.Message); }
        return true;
    }

    /// <summary>테이블 오픈 QR(Electron printTableQr).</summary>
    public async Task<bool> PrintTableQrAsync(string url, string displayName, SystemOption options)
    {
        // The QR ticket is sent to the cashier place; like the other ticket printers it reports
        // true even when the send throws, because the exception is logged and swallowed.
        var b = PrinterLayout.CreateEncoder(options);
        b.Raw(EscPosCommands.Txt4Square);
        b.Align("center").Line(displayName);
        b.Qrcode(url).Newline().Newline();
        b.Align("center").Line("Thank you for visiting!");
        b.Raw(EscPosCommands.TxtNormal);
        PrinterLayout.AppendBottomBlank(b, 5);
        b.Cut();
        try { await SendForPlaceAsync(EnumPlaceId.Cashier, b.Encode()).ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("[PRINT] table qr: " + ex.Message); }
        return true;
    }

    /// <summary>테이크아웃 QR(Electron printTakeoutQr) — 주문 번호를 크게 출력.</summary>
    public async Task<bool> PrintTakeoutQrAsync(string url, int ticketNo, SystemOption options)
    {
        var b = PrinterLayout.CreateEncoder(options);
        b.Raw(EscPosCommands.Txt4Square);
        b.Align("center").Line("TAKEOUT");
        // Invariant culture keeps the ticket number free of locale digit grouping or symbols.
        b.Line(ticketNo.ToString(CultureInfo.InvariantCulture));
        b.Raw(EscPosCommands.TxtNormal);
        b.Align("center").Qrcode(url).Newline().Newline();
        b.Align("center").Line("Thank you for visiting!");
        PrinterLayout.AppendBottomBlank(b, 5);
        b.Cut();
        try { await SendForPlaceAsync(EnumPlaceId.Cashier, b.Encode()).ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("[PRINT] takeout qr: " + ex.Message); }
        return true;
    }

    public Task<bool> PrintTestAsync(int placeId)
    {
        var p = GetPrinter(placeId);
        // A missing printer falls back to an empty device ID and "lan", which SendPreparedAsync
        // treats as an empty host and skips.
        return PrintTestAsync(placeId, p?.DeviceId ?? "", p?.Connection ?? "lan");
    }

    /// <summary>
    /// Test print using explicit connection + LAN IP (or legacy MAC). Use for unsaved UI values or per-row overrides.
    /// </summary>
    public async Task<bool> PrintTestAsync(int placeId, string deviceId, string connection)
    {
        var stored = GetPrinter(placeId);
        // The given device ID and connection override the stored ones, so an address typed into
        // the UI can be tested before it is saved.
        var printer = SnapshotPrinter(stored, placeId, deviceId, connection);
        AppLog.Info($"[PRINT][TEST] placeId={placeId} conn={printer.Connection} device={printer.DeviceId}");
        var b = new EscPosBuilder();
        b.Initialize().Codepage("cp936");
        b.Align("center").Bold(true).Line("SYTANOR TEST PRINT").Bold(false);
        b.Line(printer.Name);
        b.Line($"placeId={placeId}");
        b.Line("conn=" + printer.Connection);
        b.Line("device=" + printer.DeviceId);
        b.Line(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        PrinterLayout.AppendBottomBlank(b, 5);
        b.Cut();
        // Goes through SendPreparedAsync with the snapshot printer, so the send uses the candidate
        // address rather than re-reading the stored printer when its turn in the queue comes.
        return await SendPreparedAsync(printer, b.Encode()).ConfigureAwait(false);
    }

    /// <summary>Build a PosPrinter from stored metadata plus a candidate connection + IP (for test-before-save).</summary>
    private static PosPrinter SnapshotPrinter(PosPrinter? stored, int placeId, string deviceId, string connection)
    {
        // Normalises the connection to "usb" or "lan" and keeps the stored name and USB
        // identifiers; with no stored printer the USB mode defaults to "printer".
        var conn = connection == "usb" ? "usb" : "lan";
        var ip = (deviceId ?? "").Trim();
        return new PosPrinter
        {
            PlaceId = placeId,
            Name = stored?.Name ?? "",
            DeviceId = ip,
            Connection = conn,
            UsbMode = stored?.UsbMode ?? "printer",
            UsbVendorId = stored?.UsbVendorId,
            UsbProductId = stored?.UsbProductId,
        };
    }

    /// <summary>printKitchen</summary>
    public async Task<bool> PrintKitchenAsync(
        string purpose,
        PosOrder pOrder,
        int placeId,
        string slipType,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        string systemMessage = "",
        bool alertOnFail = true)
    {
        // Any exception from building or sending is logged and announced once per dedupe window,
        // and the method returns false; a normal run returns true even when the printer failed,
        // since failures are reported inside the core method.
        try
        {
            return await PrintKitchenCoreAsync(purpose, pOrder, placeId, slipType, menus, options, branch, systemMessage, alertOnFail)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ReportSlipJobError("printKitchen", purpose, placeId, pOrder, ex);
            NotifyKitchenSlipJobError(purpose, placeId, pOrder, alertOnFail);
            return false;
        }
    }

    private async Task<bool> PrintKitchenCoreAsync(
        string purpose,
        PosOrder pOrder,
        int placeId,
        string slipType,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        string systemMessage,
        bool alertOnFail)
    {
        // An order with no items prints nothing and counts as success.
        if (pOrder.Items.Count <= 0)
        {
            return true;
        }

        var printer = GetPrinter(placeId);
        if (KitchenPrintRouter.ShouldSkipBranchKitchen1WhenNoIp(placeId, branch.Sn, printer))
        {
            return true;
        }

        // The order is cloned before printing so the caller's order object is not changed by later
        // steps or by the reroute call that receives it.
        var order = OrderJson.CloneOrder(pOrder);
        // Per-item slips are on when the option is set or for branch Sn 96, 97 or 98; bar slips
        // follow the separate bar option when it is set and inherit this value when it is null.
        bool perItemSlip = options.KitchenSlipPerItem
            || branch.Sn is 96 or 97 or 98;
        var barPerItem = options.BarSlipPerItem ?? perItemSlip;
        var useKitchenSlipExtraLarge = options.KitchenSlipExtraLargeFont
            || branch.Sn is 97 or 98;

        // The router decides per place whether to use one slip per item; that path handles its own
        // filtering, sending and rerouting and returns here.
        if (KitchenPrintRouter.ResolveUsePerItemSlip(placeId, perItemSlip, barPerItem, branch.Sn))
        {
            return await PrintKitchenPerItemSlipAsync(
                    purpose, order, placeId, slipType, menus, options, branch, systemMessage, useKitchenSlipExtraLarge, alertOnFail)
                .ConfigureAwait(false);
        }

        var b = PrinterLayout.CreateEncoder(options);
        b.Align("center").Line("(For " + purpose + ")").Newline();
        if (!string.IsNullOrEmpty(systemMessage))
        {
            b.Bold(true).Align("center").Line("(" + systemMessage + ")").Bold(false);
        }

        var refName = PrinterFormat.GetOrderRefName(order.RefName, order.DailyId);
        PrinterLayout.PrintRefSection(b, "==== " + slipType + " MENU ====", order, "normal");
        PrinterLayout.PrintSectionDivider(b);
        // Items are filtered to this place only for branches where the router hard-codes the
        // split; otherwise every item of the order goes on the slip.
        IEnumerable<PosOrderItem> printItems = KitchenPrintRouter.IsBranchKitchenSplitPrintHardcoded(branch.Sn)
            ? order.Items.Where(it => KitchenPrintRouter.IsOrderItemForPrintPlace(it, menus, placeId, branch.Sn))
            : order.Items;
        var itemsToPrint = OrderItemPrint.MergeOrderItems(printItems);
        // If filtering or merging leaves nothing, no slip is sent even though the header was
        // already built.
        if (itemsToPrint.Count <= 0)
        {
            return true;
        }

        foreach (var it in itemsToPrint)
        {
            PrinterLayout.PrintItemsWithCount(
                b, it, slipType, options.LargeFontAtKitchen, menus, placeId, branch.Sn, true, useKitchenSlipExtraLarge, options.PrintItemLineGap);
        }

        PrinterLayout.PrintReceiptFooterSection(b, order, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);

        var content = b.Encode();
        bool usbConn = GetPrinterConnection(placeId) == "usb";
        var ip = GetMacAddress(placeId);
        // A LAN printer with no address is not sent to; unless the router says to skip silently,
        // an error dialog is shown (when allowed) and the method still returns true without
        // rerouting.
        if (!usbConn && string.IsNullOrEmpty(ip))
        {
            if (KitchenPrintRouter.ShouldSkipBranchKitchen1WhenNoIp(placeId, branch.Sn, printer))
            {
                return true;
            }
            if (alertOnFail)
            {
                _alert.ShowError(purpose.ToUpperInvariant() + ", " + ip + "\nPRINT ERROR!\nIP Address is Empty!!");
            }
            return true;
        }

        // USB printers are keyed by place so each USB place gets its own queue; the "usb:" prefix
        // keeps these keys from colliding with LAN host strings.
        var lockKey = usbConn ? $"usb:{placeId}" : ip;

        // Rerouting happens only when systemMessage is empty; the reroute call passes a non-empty
        // "MISSING PRINTER" message, so a failure at the replacement printer never triggers a
        // further reroute.
        if (!await SendWithLockAsync(lockKey, "Kitchen Slip (" + refName + ")", content, placeId, alertOnFail).ConfigureAwait(false)
            && string.IsNullOrEmpty(systemMessage))
        {
            OnAddErrorStack(purpose, refName, printer, alertOnFail);
            // A positive ID from the router names another place to receive the same slip; zero or
            // less means no replacement and only the error notice is raised.
            var replaceId = KitchenPrintRouter.GetPlaceIdReplace(placeId, Printers);
            if (replaceId > 0)
            {
                await PrintKitchenAsync(
                        purpose,
                        order,
                        replaceId,
                        slipType,
                        menus,
                        options,
                        branch,
                        " MISSING PRINTER >> " + purpose.ToUpperInvariant() + " <<",
                        alertOnFail)
                    .ConfigureAwait(false);
            }
        }

        return true;
    }

    /// <summary>printOrderSlip</summary>
    public async Task<bool> PrintOrderSlipAsync(
        string purpose,
        PosOrder pOrder,
        int placeId,
        string slipType,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        bool showSubtotal,
        bool itemWithPrice,
        OrderSlipExtra? extra = null,
        OrderSlipTargets? zoneTargets = null)
    {
        try
        {
            // Exceptions are logged and turned into false; unlike the kitchen path, no user
            // notification is raised here.
            return await PrintOrderSlipCoreAsync(
                    purpose,
                    pOrder,
                    placeId,
                    slipType,
                    menus,
                    options,
                    branch,
                    showSubtotal,
                    itemWithPrice,
                    extra,
                    zoneTargets)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ReportSlipJobError("printOrderSlip", purpose, placeId, pOrder, ex);
            return false;
        }
    }

    private async Task<bool> PrintOrderSlipCoreAsync(
        string purpose,
        PosOrder pOrder,
        int placeId,
        string slipType,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        bool showSubtotal,
        bool itemWithPrice,
        OrderSlipExtra? extra,
        OrderSlipTargets? zoneTargets)
    {
        if (pOrder.Items.Count <= 0)
        {
            return true;
        }

        var order = OrderJson.CloneOrder(pOrder);
        var b = PrinterLayout.CreateEncoder(options);
        b.Align("center").Line("(For " + purpose + ")").Newline();
        // The input-tax disclaimer is printed only when purpose is exactly "Order Slip".
        if (purpose == "Order Slip")
        {
            b.Align("center").Bold(true)
                .Line("THIS DOCUMENT IS NOT")
                .Line("VALID FOR CLAIM OF INPUTTAX")
                .Bold(false);
        }

        var menuTitle = "==== " + slipType + " MENU ====";
        var extraType = extra?.Type ?? "";
        // Delivery layout is used when the order is flagged as delivery, the extra type is
        // "delivery", or the extra has no type but carries a phone or address; e.g. an extra with
        // Type "" and Phone set gives delivery, while Type "preorder" with an address does not.
        var isDelivery = order.Delivery
            || extraType == "delivery"
            || (extra is not null && extraType.Length == 0
                && (!string.IsNullOrWhiteSpace(extra.Phone) || !string.IsNullOrWhiteSpace(extra.Address)));

        if (isDelivery)
        {
            PrinterLayout.PrintRefSection(b, menuTitle, order, "delivery", extra?.Phone, extra?.Address);
        }
        else
        {
            PrinterLayout.PrintRefSection(b, menuTitle, order, "normal");
        }

        // Pre-order is detected from the reference name keyword or the extra type; with no extra,
        // an empty one is passed so the pre-order block still prints.
        var isPreOrder = PrinterFormat.IncludesKeyword(order.RefName, "pre-order") || extraType == "preorder";
        if (isPreOrder)
        {
            b.Newline().Line(PrinterFormat.GetHorizontalLine(true));
            PrinterLayout.PrintOrderSlipPreOrderInfo(b, isDelivery, extra ?? new OrderSlipExtra());
        }

        PrinterLayout.PrintSectionDivider(b);

        foreach (var it in OrderItemPrint.MergeOrderItems(order.Items))
        {
            if (itemWithPrice)
            {
                // Priced lines are printed without sale context here (false), unlike receipts
                // where the flag follows whether a sale exists.
                PrinterLayout.PrintItemsWithPrice(b, it, branch.Sn, false, options.PrintItemLineGap);
            }
            else
            {
                PrinterLayout.PrintItemsWithCount(
                    b, it, slipType, false, menus, placeId, branch.Sn, false, false, options.PrintItemLineGap);
            }
        }

        if (showSubtotal)
        {
            PrinterLayout.PrintSubtotalFromOrder(b, order, (decimal)branch.ServiceCharge);
        }

        PrinterLayout.PrintTableTimeNotice(b, order, options);

        if (!string.IsNullOrWhiteSpace(options.OrderSlipFooter))
        {
            b.Newline().Align("center").Bold(true);
            // Footer text is split on newlines, each line trimmed, and blank lines dropped, so
            // "A\n\n B" prints two lines "A" and "B".
            foreach (var line in options.OrderSlipFooter.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length > 0)
                {
                    b.Line(t);
                }
            }

            b.Bold(false);
        }

        PrinterLayout.PrintReceiptFooterSection(b, order, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false);
        try
        {
            var content = b.Encode();
            // With zone targets the slip goes only where the targets say; without them it goes to
            // the slip's place and also to the extra order-slip printer when that place has an
            // address.
            if (zoneTargets is not null)
            {
                await SendOrderSlipByZoneAsync(placeId, content, zoneTargets).ConfigureAwait(false);
            }
            else
            {
                await SendForPlaceAsync(placeId, content).ConfigureAwait(false);
                await SendToExtraOrderSlipIfConfiguredAsync(content).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { AppLog.Warn("[PRINT] order slip: " + ex.Message); }
        return true;
    }

    /// <summary>Dispatch a zone-aware order slip.</summary>
    private async Task SendOrderSlipByZoneAsync(int placeId, byte[] content, OrderSlipTargets targets)
    {
        // When both Extra and Cashier are set and the extra place has no address, the fallback and
        // the cashier step each send to placeId, so that place receives the slip twice.
        if (targets.Extra)
        {
            // Route to extra printer when configured; otherwise fall back to the slip's own place.
            if (string.IsNullOrWhiteSpace(GetMacAddress(EnumPlaceId.ExtraOrderSlip)))
            {
                AppLog.Info("[PRINT][ORDER_SLIP_ZONE] extra no IP -> cashier");
                await SendForPlaceAsync(placeId, content).ConfigureAwait(false);
            }
            else
            {
                // Failures at the extra printer are logged only, so a failing extra printer does
                // not stop the cashier copy below.
                try { await SendForPlaceAsync(EnumPlaceId.ExtraOrderSlip, content).ConfigureAwait(false); }
                catch (Exception ex) { AppLog.Warn("[PRINT][EXTRA_ORDER_SLIP] " + ex.Message); }
            }
        }

        if (targets.Cashier)
        {
            await SendForPlaceAsync(placeId, content).ConfigureAwait(false);
        }
    }

    private void ReportSlipJobError(string fn, string purpose, int placeId, PosOrder? order, Exception ex)
    {
        try
        {
            var rawMsg = ex.Message ?? "";
            // Messages longer than 200 characters are cut to their first 200 to keep the log line
            // bounded.
            var shortMsg = rawMsg.Length <= 200 ? rawMsg : rawMsg[..200];
            AppLog.Error($"[PRINT][SLIP_JOB_ERROR] fn={fn} place={PrinterIpUtil.PlaceLabel(placeId)} purpose={purpose} " +
                         $"ref={order?.RefName ?? ""} orderId={order?.Id ?? 0} err={shortMsg}");
        }
        catch { /* ignore logger failures */ }
    }

    private void NotifyKitchenSlipJobError(string purpose, int placeId, PosOrder? order, bool showDialog)
    {
        try
        {
            var refName = order?.RefName ?? "";
            // Order ID, reference ID, place and purpose together identify a notice; a second
            // failure with the same four values within 60 seconds is not announced again.
            var dedupeKey = $"{order?.Id ?? 0}|{order?.RefId ?? 0}|{placeId}|{purpose}";
            var now = DateTime.UtcNow;
            lock (_kitchenSlipJobErrorNotifiedAt)
            {
                // Expired entries are pruned on every call, keeping the dictionary limited to keys
                // seen in the last minute.
                foreach (var expired in _kitchenSlipJobErrorNotifiedAt
                                            .Where(x => now - x.Value > KitchenSlipJobErrorDedupe)
                                            .Select(x => x.Key)
                                            .ToList())
                {
                    _kitchenSlipJobErrorNotifiedAt.Remove(expired);
                }

                if (_kitchenSlipJobErrorNotifiedAt.TryGetValue(dedupeKey, out var prev)
                    && now - prev <= KitchenSlipJobErrorDedupe)
                {
                    return;
                }

                // The time is recorded inside the lock before announcing, so two concurrent
                // failures with the same key produce only one notice.
                _kitchenSlipJobErrorNotifiedAt[dedupeKey] = now;
            }

            var title = (purpose ?? "").ToUpperInvariant();
            try
            {
                // Each UI callback is wrapped separately so a throwing listener does not prevent
                // the dialog, and the outer catch keeps this error path from throwing back into
                // the caller's catch block.
                ErrorLogged?.Invoke(
                    $"( {refName} ) >> {title} << KITCHEN SLIP MAY NOT HAVE PRINTED. Please check with the kitchen before sending the order again. " +
                    "(주방 주문 전표가 출력되지 않았을 수 있습니다. 다시 주문하기 전에 주방에 먼저 확인해 주세요.)");
            }
            catch { /* ignore UI logging failures */ }

            if (showDialog)
            {
                try
                {
                    _alert.ShowError(
                        title + "\n" +
                        "KITCHEN SLIP MAY NOT HAVE PRINTED\n" +
                        "Please check with the kitchen\n" +
                        "(" + refName + ")");
                }
                catch { /* ignore UI dialog failures */ }
            }
        }
        catch { /* ignore notification failures */ }
    }

    /// <summary>printReceipt — pass sale when caller already saved the transaction (same as Electron).</summary>
    /// <param name="sellerName">SELLER / KASIR line; pass null when unknown.</param>
    public async Task<bool> PrintReceiptAsync(
        PosOrder pOrder,
        PosSale? pSale,
        SystemOption options,
        Branch branch,
        bool openCashDrawerIfCash = true,
        string? sellerName = null)
    {
        var order = OrderJson.CloneOrder(pOrder);
        var sale = pSale;
        // The drawer opens before the receipt is built and only for sales of type "Cash"; a null
        // sale never opens it.
        if (openCashDrawerIfCash && sale?.Type == "Cash")
        {
            await OpenCashDrawerAsync().ConfigureAwait(false);
        }

        var b = PrinterLayout.CreateEncoder(options);
        // The sale's reference name wins over the order's; the banner text, when present, replaces
        // only the large printed title, while the original reference still drives the pre-order
        // check and the meta line.
        var refNameForSlip = sale?.RefName ?? order.RefName;
        var displayRefName = !string.IsNullOrWhiteSpace(sale?.ReceiptBannerText)
            ? sale!.ReceiptBannerText!.Trim()
            : refNameForSlip;
        var seq = sale?.Sequence ?? 0;
        // A sale without a creation time is stamped with the current local time.
        var created = !string.IsNullOrWhiteSpace(sale?.Created)
            ? sale!.Created
            : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        PrinterLayout.PrintReceiptHeaderSection(b, branch, options, branch.SstId, seq, branch.Sn, sellerName);
        b.Raw(EscPosCommands.Txt4Square);
        b.Align("center").Line(displayRefName);
        if (PrinterFormat.IncludesKeyword(refNameForSlip, "pre-order"))
        {
            b.Align("center").Line("Order Number: " + PrinterFormat.Lpad(order.Id, 4));
        }

        b.Raw(EscPosCommands.TxtNormal).Line(PrinterFormat.GetHorizontalLine(true));
        b.Newline();

        foreach (var it in OrderItemPrint.MergeOrderItems(order.Items))
        {
            // The flag tells the item printer whether a sale exists, i.e. whether this is a final
            // receipt.
            PrinterLayout.PrintItemsWithPrice(b, it, branch.Sn, sale != null, options.PrintItemLineGap);
        }

        if (sale != null)
        {
            PrinterLayout.PrintSubtotalFromSale(b, sale, (decimal)branch.ServiceCharge);
            if (sale.ExtraCharge > 0)
            {
                b.Newline();
                PrinterFormat.PrintLabelValue(b, new[]
                {
                    new PrinterFormat.LabelCell { Text = "DELIVERY FEE", Align = "LEFT" },
                    new PrinterFormat.LabelCell { Text = sale.ExtraCharge.ToString("0.00"), Align = "RIGHT" },
                });
                // A non-zero rounded amount is preferred over the raw amount due; e.g. RoundedDue
                // 0, AmountDue 25.00 and ExtraCharge 5.00 print TOTAL TO COLLECT 30.00.
                var totalToCollect = sale.RoundedDue != 0 ? sale.RoundedDue : sale.AmountDue;
                PrinterFormat.PrintLabelValue(b, new[]
                {
                    new PrinterFormat.LabelCell { Text = "TOTAL TO COLLECT", Align = "LEFT" },
                    new PrinterFormat.LabelCell { Text = (totalToCollect + sale.ExtraCharge).ToString("0.00"), Align = "RIGHT" },
                });
            }
        }

        PrinterLayout.PrintOrderMeta(b, created, refNameForSlip, order.DailyId);
        if (options.ShowReceiptQr && sale != null)
        {
            // The invoice number is "I", the branch Sn, a hyphen and the sale sequence left-padded
            // with zeros to 16 digits, e.g. Sn 7 and sequence 123 give "I7-0000000000000123"; it
            // is used only when the sale has no positive SaleId.
            var invoiceNoQr = $"I{branch.Sn}-{seq.ToString().PadLeft(16, '0')}";
            var qrLine = sale.SaleId > 0
                ? $"https://einvoice.example/einvoice/{branch.Sn}/{sale.SaleId}"
                : "https://einvoice.example/einvoice/byInvoiceNo/" + invoiceNoQr;
            PrinterLayout.PrintEInvoiceQrSection(b, qrLine);
        }

        if (!string.IsNullOrWhiteSpace(options.ReceiptFooter))
        {
            b.Newline().Align("center").Bold(true);
            foreach (var line in options.ReceiptFooter.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length > 0)
                {
                    b.Line(t);
                }
            }

            b.Bold(false);
        }

        if (sale != null)
        {
            // Promo QR codes are printed only on receipts for an actual sale, and each flag is on
            // only when its option equals exactly 1.
            PrinterLayout.PrintPromoQrSection(
                b,
                branch.Sn,
                options.BookingQrPrint == 1,
                options.BookingDeliveryQrPrint == 1);
        }

        PrinterLayout.AppendBottomBlank(b, 5);
        b.Cut();
        try
        {
            AppLog.Info("[PRINT][PRINT_RECEIPT][CASHIER] ref=" + refNameForSlip);
            await SendForPlaceAsync(EnumPlaceId.Cashier, b.Encode()).ConfigureAwait(false);
        }
        catch (Exception ex) { AppLog.Warn("[PRINT] receipt: " + ex.Message); }
        return true;
    }

    /// <summary>printReceiptBySale — reprint from saved sale JSON.</summary>
    public async Task<bool> PrintReceiptBySaleAsync(PosSale sale, SystemOption options, Branch branch, bool openCashDrawerIfCash = true)
    {
        if (openCashDrawerIfCash && sale.Type == "Cash")
        {
            await OpenCashDrawerAsync().ConfigureAwait(false);
        }

        // Rebuilds an order from the stored sale so PrintReceiptAsync can format it; null item and
        // discount lists become empty lists.
        var order = new PosOrder
        {
            Id = sale.OrderId,
            DailyId = sale.DailyId,
            RefName = sale.RefName,
            Items = sale.Items ?? new List<PosOrderItem>(),
            AmountDis = sale.AmountDis,
            AmountDue = sale.AmountDue,
            AmountSubtotal = sale.AmountSubtotal,
            AmountTax = sale.AmountTax,
            AmountServiceCharge = sale.AmountServiceCharge,
            DiscountData = sale.DiscountData ?? new List<PosDiscount>(),
            ExtraCharge = sale.ExtraCharge,
            Created = sale.Created,
        };

        // The drawer flag is passed as false because the drawer, if needed, was already opened
        // above, so it never opens twice.
        return await PrintReceiptAsync(order, sale, options, branch, false).ConfigureAwait(false);
    }

    /// <summary>printSummary</summary>
    public async Task<bool> PrintSummaryAsync(
        IReadOnlyList<PosSale> sales,
        string displayDate,
        string printOnDate,
        SystemOption options,
        Branch branch)
    {
        // Aggregates all given sales, with the branch service-tax rate, into one payment, tax,
        // discount and void report.
        var rep = SalePaySummary.Build(sales, (decimal)branch.Sst);
        var b = new EscPosBuilder();
        b.Initialize().Codepage("cp936");
        PrinterLayout.PrintSummaryHeaderSection(b, branch.Name, options.CompanyName, displayDate, branch.Sn);
        var roundedNett = rep.Payment.RoundedAmountDue;
        var disc = rep.Payment.Discount;
        var tax = rep.Payment.Tax;
        var svc = rep.Payment.ServiceCharge;
        // Gross sales are reconstructed backwards from the rounded nett; e.g. nett 110, discount
        // 10, tax 6, service 4 give gross 110 and revenue 100.
        var grossSales = roundedNett + disc - tax - svc;
        var revenue = grossSales - disc;
        PrinterFormat.PrintLabelValue(b, new[]
        {
            new PrinterFormat.LabelCell { Text = "GROSS SALES", Align = "LEFT" },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(grossSales, true), Align = "RIGHT" },
        });
        PrinterFormat.PrintLabelValue(b, new[]
        {
            new PrinterFormat.LabelCell { Text = "DISCOUNT", Align = "LEFT" },
            new PrinterFormat.LabelCell { Text = "(" + PrinterFormat.FormatAmount(disc, true) + ")", Align = "RIGHT" },
        });
        b.Align("right").Line("----------");
        PrinterFormat.PrintLabelValue(b, new[]
        {
            new PrinterFormat.LabelCell { Text = " ", Align = "LEFT" },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(revenue, true), Align = "RIGHT" },
        });
        foreach (var tr in rep.Payment.TaxData)
        {
            PrinterFormat.PrintLabelValue(b, new[]
            {
                new PrinterFormat.LabelCell { Text = "SERVICE TAX(" + tr.SstP + ")%", Align = "LEFT" },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(tr.Sst, true), Align = "RIGHT" },
            });
        }

        // The service charge line is printed only when the summed service charge is positive,
        // using the branch's configured rate as the label.
        if (svc > 0)
        {
            PrinterFormat.PrintLabelValue(b, new[]
            {
                new PrinterFormat.LabelCell { Text = "SERVICE CHARGE(" + branch.ServiceCharge + ")%", Align = "LEFT" },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(svc, true), Align = "RIGHT" },
            });
        }

        b.Align("right").Line("----------");
        PrinterFormat.PrintLabelValue(b, new[]
        {
            new PrinterFormat.LabelCell { Text = "NETT SALES", Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(roundedNett, true), Align = "RIGHT", Width = 0.5 },
        });
        PrinterLayout.PrintSummaryTaxSection(b, rep);
        PrinterLayout.PrintSummaryServiceSection(b, rep, roundedNett);
        PrinterLayout.PrintSummaryPaymentSection(b, "PAYMENT SUMMARY", rep.Payment);
        b.Newline().Line("DISCOUNT SUMMARY");
        // Reads DiscountSummary entries 0 and 1 by position, so the report must hold at least two
        // discount groups in that order.
        PrinterLayout.PrintDiscountSummarySection(
            b,
            new[]
            {
                (rep.DiscountSummary[0].Count, rep.DiscountSummary[0].Amount, "RM 5.00 VOUCHER"),
                (rep.DiscountSummary[1].Count, rep.DiscountSummary[1].Amount, "MEMBERSHIP"),
            },
            rep.Payment.Discount);
        b.Newline().Line("[VOID UNCLOSED CHECK]");
        // Each void prints its ID, creation time and amount on one line.
        foreach (var vd in rep.Voids)
        {
            b.Line(vd.Id + "  " + vd.Created + "  " + PrinterFormat.FormatAmount(vd.AmountDue, true));
        }

        PrinterLayout.PrintSummaryFooterSection(b, "DIRECTOR", printOnDate);
        try
        {
            await SendForPlaceAsync(EnumPlaceId.Cashier, b.Encode()).ConfigureAwait(false);
        }
        catch (Exception ex) { AppLog.Warn("[PRINT] summary: " + ex.Message); }
        return true;
    }

    public async Task<bool> SendForPlaceAsync(int placeId, byte[] content)
    {
        // An unknown place gets a placeholder LAN printer with no address, which SendPreparedAsync
        // skips and reports as success.
        var printer = GetPrinter(placeId) ?? new PosPrinter { PlaceId = placeId, Connection = "lan" };
        return await SendPreparedAsync(printer, content).ConfigureAwait(false);
    }

    /// <summary>Send to a printer that has already been resolved by the caller.</summary>
    private async Task<bool> SendPreparedAsync(PosPrinter printer, byte[] content)
    {
        var conn = printer.Connection == "usb" ? "usb" : "lan";
        var host = (printer.DeviceId ?? "").Trim();
        AppLog.Info($"[PRINT][SEND_FOR_PLACE] placeId={printer.PlaceId} conn={conn} device={host} bytes={content.Length}");
        // USB sends bypass the queue and go straight to the sender with alerts enabled and the
        // caller not handling failure, so an uncertain USB send shows the no-response dialog.
        if (conn == "usb")
        {
            return await SendWithRetryAsync(printer, content, true, false).ConfigureAwait(false);
        }

        // An empty LAN address is treated as "not configured": the job is logged and reported as
        // successful without sending.
        if (string.IsNullOrWhiteSpace(host))
        {
            AppLog.Info($"[PRINT][LAN_SKIP_EMPTY_IP] placeId={printer.PlaceId}");
            return true;
        }

        // The resolved printer is passed along so the queued job uses it as given, and
        // callerHandlesFailure is false so uncertain sends raise their own dialog and error log.
        return await SendWithLockAsync(host, $"LAN placeId={printer.PlaceId}", content, printer.PlaceId, alertOnFail: true, callerHandlesFailure: false, printer).ConfigureAwait(false);
    }

    private async Task SendToExtraOrderSlipIfConfiguredAsync(byte[] content)
    {
        // Only sends when the extra order-slip place has an address; any send failure is logged
        // and not rethrown.
        if (string.IsNullOrWhiteSpace(GetMacAddress(EnumPlaceId.ExtraOrderSlip)))
        {
            return;
        }

        try
        {
            await SendForPlaceAsync(EnumPlaceId.ExtraOrderSlip, content).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[PRINT][EXTRA_ORDER_SLIP] " + ex.Message);
        }
    }

    private async Task<bool> PrintKitchenPerItemSlipAsync(
        string purpose,
        PosOrder order,
        int placeId,
        string slipType,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        string systemMessage,
        bool useKitchenSlipExtraLarge,
        bool alertOnFail)
    {
        // Only items that the router assigns to this place are printed; if none match, nothing is
        // sent.
        var items = order.Items.Where(it => KitchenPrintRouter.IsOrderItemForPrintPlace(it, menus, placeId, branch.Sn)).ToList();
        if (items.Count <= 0)
        {
            return true;
        }

        bool usbConn = GetPrinterConnection(placeId) == "usb";
        var ipAddress = GetMacAddress(placeId);
        if (!usbConn && string.IsNullOrEmpty(ipAddress))
        {
            if (alertOnFail)
            {
                _alert.ShowError(purpose.ToUpperInvariant() + ", " + ipAddress + "\nPRINT ERROR!\nIP Address is Empty!!");
            }
            return true;
        }

        var lockKey = usbConn ? $"usb:{placeId}" : ipAddress;

        var refName = PrinterFormat.GetOrderRefName(order.RefName, order.DailyId);

        // CANCEL slips always mirror the current void batch: one line per row, never repeat by line qty.
        bool splitByQty = options.KitchenSlipPerQty && slipType != "CANCEL";
        var jobs = new List<PosOrderItem>();
        foreach (var it in items)
        {
            if (splitByQty)
            {
                // Each line is split into single-unit slips keeping its sign; Count 3 gives three
                // slips of 1, Count -2 gives two slips of -1, and Count 0 gives one slip of 1.
                int absCount = Math.Max(1, Math.Abs(it.Count));
                var singleSign = it.Count >= 0 ? 1 : -1;
                for (int k = 0; k < absCount; k++)
                {
                    var copy = OrderItemPrint.CloneItem(it);
                    copy.Count = singleSign;
                    jobs.Add(copy);
                }
            }
            else
            {
                jobs.Add(it);
            }
        }

        var jobIdx = 0;
        // Each job gets its own complete slip with header, reference, one item and footer, and is
        // queued separately on the printer's lock key, so slips from other orders may interleave
        // between them.
        while (jobIdx < jobs.Count)
        {
            var b = new EscPosBuilder();
            b.Initialize().Codepage("cp936");
            b.Align("center").Line("(For " + purpose + ")").Newline();
            if (!string.IsNullOrEmpty(systemMessage))
            {
                b.Bold(true).Align("center").Line("(" + systemMessage + ")").Bold(false);
            }

            PrinterLayout.PrintRefSection(b, "==== " + slipType + " MENU ====", order, "normal");
            PrinterLayout.PrintSectionDivider(b);
            PrinterLayout.PrintItemsWithCount(
                b, jobs[jobIdx], slipType, options.LargeFontAtKitchen, menus, placeId, branch.Sn, true, useKitchenSlipExtraLarge, options.PrintItemLineGap);
            PrinterLayout.PrintReceiptFooterSection(b, order, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);

            // On a failed slip with no system message, the error is raised; if a replacement place
            // exists the whole order is reprinted there and the remaining jobs here are abandoned,
            // otherwise the loop continues with the next item.
            if (!await SendWithLockAsync(
                    lockKey,
                    "Kitchen Slip (" + refName + ") - item " + (jobIdx + 1) + "/" + jobs.Count,
                    b.Encode(),
                    placeId,
                    alertOnFail).ConfigureAwait(false)
                && string.IsNullOrEmpty(systemMessage))
            {
                OnAddErrorStack(purpose, refName, GetPrinter(placeId), alertOnFail);
                var replaceId = KitchenPrintRouter.GetPlaceIdReplace(placeId, Printers);
                if (replaceId > 0)
                {
                    await PrintKitchenAsync(
                            purpose,
                            order,
                            replaceId,
                            slipType,
                            menus,
                            options,
                            branch,
                            " MISSING PRINTER >> " + purpose.ToUpperInvariant() + " <<",
                            alertOnFail)
                        .ConfigureAwait(false);
                    return true;
                }
            }

            jobIdx++;
        }

        return true;
    }

    /// <summary>
    /// Serialize all sends that target the same printer IP (or <c>usb:{placeId}</c> for USB printers).
    /// One IP drives at most one in-flight slip at a time; queued slips wait their turn and
    /// are sent in order as soon as the previous one finishes — no per-line timing gap.
    /// </summary>
    private async Task<bool> SendWithLockAsync(string lockKey, string jobName, byte[] content, int placeId, bool alertOnFail = true, bool callerHandlesFailure = true, PosPrinter? printer = null)
    {
        // An empty key returns false without sending, which callers treat as a failed print.
        if (string.IsNullOrWhiteSpace(lockKey))
        {
            return false;
        }

        Task previous;
        Task<bool> tail;
        lock (_queueLock)
        {
            // Reading the previous tail and storing the new one happen under one lock, so two
            // concurrent callers for the same key always chain behind each other rather than both
            // behind the same task.
            previous = _queue.TryGetValue(lockKey, out var p) ? p : Task.CompletedTask;
            tail = SendAfterAsync(previous, placeId, content, jobName, alertOnFail, callerHandlesFailure, printer);
            _queue[lockKey] = tail;
        }
        return await tail.ConfigureAwait(false);
    }

    private async Task<bool> SendAfterAsync(Task previous, int placeId, byte[] content, string jobName, bool alertOnFail, bool callerHandlesFailure, PosPrinter? printer)
    {
        // The previous job's exception is swallowed so one failed slip never blocks later slips on
        // the same printer.
        try { await previous.ConfigureAwait(false); } catch { /* previous job failure is reported by its own caller */ }

        // A printer resolved by the caller, such as a test print's unsaved address, is sent as
        // given; otherwise the stored printer of the place is read when the turn comes.
        printer ??= GetPrinter(placeId) ?? new PosPrinter { PlaceId = placeId };
        AppLog.Info($"[PRINT] {jobName} placeId={placeId}");
        return await SendWithRetryAsync(printer, content, alertOnFail, callerHandlesFailure).ConfigureAwait(false);
    }

    public static int ResolveLanKeepAliveIntervalSec(int raw)
    {
        // Clamps a configured interval in seconds: 0 or negative gives 30, 5 gives 10, 400 gives
        // 300, and 45 stays 45.
        if (raw <= 0) return LanKeepAliveDefaultSec;
        if (raw < LanKeepAliveMinSec) return LanKeepAliveMinSec;
        if (raw > LanKeepAliveMaxSec) return LanKeepAliveMaxSec;
        return raw;
    }

    public void StartLanKeepAlive(int intervalSec)
    {
        // The scheduler flag is false here so applying the config cannot call back into
        // StartLanKeepAlive.
        ApplyLanKeepAliveConfig(intervalSec, restartScheduler: false);
        lock (_keepAliveLock)
        {
            // Any existing timer is disposed first, so repeated starts leave only one timer
            // running.
            StopLanKeepAliveUnlocked();
            // An immediate forced tick probes every LAN host at start, regardless of recent use,
            // instead of waiting a full interval.
            _ = RunLanKeepAliveTickAsync(forceRun: true);
            _lanKeepAliveTimer = new System.Threading.Timer(
                _ => OnLanKeepAliveTimer(),
                null,
                dueTime: _lanKeepAliveIntervalMs,
                period: _lanKeepAliveIntervalMs);
        }

        AppLog.Info($"[PRINT][LAN_KEEPALIVE] scheduler_start intervalMs={_lanKeepAliveIntervalMs}");
    }

    /// <summary>
    /// Interval/idle must stay >= 10s. Timer keeps same minimum period.
    /// </summary>
    public void ApplyLanKeepAliveConfig(int intervalSec, bool restartScheduler)
    {
        var resolvedSec = ResolveLanKeepAliveIntervalSec(intervalSec);
        var resolvedMs = resolvedSec * 1000;
        // Restart is needed only when the clamped value differs from the current one and a timer
        // is already running; otherwise only the stored values change and a stopped scheduler
        // stays stopped.
        var changed = _lanKeepAliveIntervalMs != resolvedMs || _lanKeepAliveIdleMs != resolvedMs;
        _lanKeepAliveIntervalMs = resolvedMs;
        _lanKeepAliveIdleMs = resolvedMs;

        if (restartScheduler && changed && _lanKeepAliveTimer is not null)
        {
            StartLanKeepAlive(intervalSec);
        }
    }

    public void StopLanKeepAlive()
    {
        lock (_keepAliveLock)
        {
            StopLanKeepAliveUnlocked();
        }
    }

    public void Dispose() => StopLanKeepAlive();

    public LanProbeStatus? GetLanProbeStatus(string host)
    {
        // Hosts are looked up trimmed; an empty host returns null, as does a host never probed or
        // sent to.
        var key = (host ?? "").Trim();
        if (key.Length == 0) return null;
        lock (_lanProbeByHost)
        {
            return _lanProbeByHost.TryGetValue(key, out var status) ? status : null;
        }
    }

    public Task RunLanKeepAliveTickAsync(bool forceRun = false)
    {
        // Takes each distinct LAN host once, even when several places share the same printer
        // address.
        var hosts = GetDistinctLanPrinterHosts();
        if (hosts.Count == 0)
        {
            return Task.CompletedTask;
        }

        var now = NowMs();
        var tasks = new List<Task>();
        foreach (var host in hosts)
        {
            // Without forceRun, hosts used within the idle window are skipped because a recent
            // send already exercised the connection.
            if (!forceRun && !ShouldRunLanKeepAlive(host, now)) continue;
            EnqueueLanKeepAliveForHost(host);
            lock (_queueLock)
            {
                // The tail read right after enqueueing is the probe just added, or a job queued
                // after it, so the returned task completes only after that host's probe has run.
                if (_queue.TryGetValue(host, out var queued)) tasks.Add(queued);
            }
        }

        return tasks.Count == 0 ? Task.CompletedTask : Task.WhenAll(tasks);
    }

    public void MarkLanHostLastUsed(string host, long? atMs = null)
    {
        var key = (host ?? "").Trim();
        if (key.Length == 0) return;
        lock (_lanHostLastUsedAt)
        {
            _lanHostLastUsedAt[key] = atMs ?? NowMs();
        }
    }

    private void OnLanKeepAliveTimer()
    {
        // A callback that arrives while another is still inside this method returns at once; the
        // flag is cleared when the tick has been started, not when its probes finish.
        if (Interlocked.Exchange(ref _keepAliveBusy, 1) == 1) return;
        try { _ = RunLanKeepAliveTickAsync(); }
        catch (Exception ex) { AppLog.Warn("[PRINT][LAN_KEEPALIVE] tick: " + ex.Message); }
        finally { Interlocked.Exchange(ref _keepAliveBusy, 0); }
    }

    private void StopLanKeepAliveUnlocked()
    {
        _lanKeepAliveTimer?.Dispose();
        _lanKeepAliveTimer = null;
    }

    private List<string> GetDistinctLanPrinterHosts()
    {
        // Hosts are compared case-insensitively, while only printers whose connection is exactly
        // "lan" and whose trimmed device ID is non-empty are taken.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hosts = new List<string>();
        foreach (var p in Printers)
        {
            if (p.Connection != "lan") continue;
            var host = (p.DeviceId ?? "").Trim();
            if (host.Length == 0 || !seen.Add(host)) continue;
            hosts.Add(host);
        }
        return hosts;
    }

    private bool ShouldRunLanKeepAlive(string host, long nowMs)
    {
        long lastUsedAt;
        lock (_lanHostLastUsedAt)
        {
            // A host with no recorded use is always due; e.g. with a 30000 ms idle window, a host
            // last used 12000 ms ago is skipped and one used 31000 ms ago is probed.
            if (!_lanHostLastUsedAt.TryGetValue(host, out lastUsedAt)) return true;
        }
        return nowMs - lastUsedAt >= _lanKeepAliveIdleMs;
    }

    private void EnqueueLanKeepAliveForHost(string host)
    {
        lock (_queueLock)
        {
            // Probes join the same per-host chain as slips, so a probe never opens a connection
            // while a slip is being sent to that host.
            var previous = _queue.TryGetValue(host, out var prev) ? prev : Task.CompletedTask;
            var tail = ProbeAfterAsync(previous, host);
            _queue[host] = tail;
        }
    }

    private async Task ProbeAfterAsync(Task previous, string host)
    {
        try { await previous.ConfigureAwait(false); } catch { }
        try
        {
            // A thrown exception is recorded as a failed probe with its message, so the chain task
            // itself does not fault.
            var result = await _sender.ProbeAsync(host).ConfigureAwait(false);
            RecordLanProbeResult(host, result.Ok, result.Error);
        }
        catch (Exception ex)
        {
            RecordLanProbeResult(host, false, ex.Message);
        }
    }

    private void RecordLanProbeResult(string host, bool ok, string? error)
    {
        var key = (host ?? "").Trim();
        if (key.Length == 0) return;
        lock (_lanProbeByHost)
        {
            _lanProbeByHost.TryGetValue(key, out var prev);
            // Consecutive failures reset to 0 on success, start at 1 after a success or no
            // history, and otherwise grow by one; e.g. ok, fail, fail, ok gives 0, 1, 2, 0.
            var consecutiveFailures = 0;
            if (ok) consecutiveFailures = 0;
            else if (prev is not null && !prev.Ok) consecutiveFailures = prev.ConsecutiveFailures + 1;
            else consecutiveFailures = 1;

            _lanProbeByHost[key] = new LanProbeStatus
            {
                Ok = ok,
                Error = ok ? null : error,
                LastCheckedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ConsecutiveFailures = consecutiveFailures,
            };
        }
        // Listeners are notified outside the lock with the trimmed host, so a handler may call
        // GetLanProbeStatus without contending for the lock held here.
        LanProbeStatusChanged?.Invoke(key);
    }

    /// <summary>
    /// UTC Unix milliseconds keep idle comparisons unaffected by local clock zone changes.
    /// </summary>
    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private async Task<bool> SendWithRetryAsync(PosPrinter printer, byte[] content, bool alertOnFail = true, bool callerHandlesFailure = false)
    {
        if (printer.Connection != "usb")
        {
            var host = (printer.DeviceId ?? "").Trim();
            // The host is marked used before the send, so even a failed attempt delays the next
            // keep-alive probe for that host.
            if (host.Length > 0) MarkLanHostLastUsed(host);
        }

        var first = await _sender.SendAsync(printer, content).ConfigureAwait(false);
        if (first.Ok)
        {
            // Only successful sends update the probe status; failed sends leave the last probe
            // result unchanged.
            if (printer.Connection != "usb") RecordLanProbeResult(printer.DeviceId, true, null);
            return true;
        }

        // An uncertain first result is not resent, because the printer may still print it and a
        // resend would produce a duplicate slip.
        if (first.Uncertain)
        {
            return OnUncertainSend(printer, first.Error, callerHandlesFailure);
        }

        // Connection clearly failed (no data transmitted) — resend once.
        var second = await _sender.SendAsync(printer, content).ConfigureAwait(false);
        if (second.Uncertain)
        {
            return OnUncertainSend(printer, second.Error, callerHandlesFailure);
        }

        if (second.Ok)
        {
            AppLog.Warn("[PRINT] retry ok " + printer.Name + " " + printer.DeviceId);
            if (printer.Connection != "usb") RecordLanProbeResult(printer.DeviceId, true, null);
            return true;
        }

        var ip = string.IsNullOrWhiteSpace(printer.DeviceId) ? "(empty)" : printer.DeviceId;
        // The second error is preferred, falling back to the first when the second is blank.
        var err = string.IsNullOrWhiteSpace(second.Error) ? first.Error : second.Error;
        AppLog.Error($"[PRINT] final fail {printer.Name} {ip} {err}");
        // With alerts enabled the user is asked whether to retry; a confirmed third attempt
        // returns its own result with no further dialog, and without alerts the method returns
        // false.
        if (alertOnFail && _alert.ConfirmRetry(printer.Name, ip, err))
        {
            var r3 = await _sender.SendAsync(printer, content).ConfigureAwait(false);
            if (r3.Ok && printer.Connection != "usb") RecordLanProbeResult(printer.DeviceId, true, null);
            return r3.Ok;
        }

        return false;
    }

    /// <summary>Payload possibly delivered — do not resend (avoids double slips when the printer finishes after the write timeout).</summary>
    private bool OnUncertainSend(PosPrinter printer, string error, bool callerHandlesFailure)
    {
        // Always logged and always reported as false; the dialog and error-list entry are raised
        // here only when the caller does not handle the failure itself.
        AppLog.Error($"[PRINT] no response, not resending {printer.Name} {printer.DeviceId} {error}");
        if (!callerHandlesFailure)
        {
            _alert.ShowError("PRINT ERROR!\nNo response from printer. Please check if the slip was printed.\n" + printer.Name + " " + printer.DeviceId);
            ErrorLogged?.Invoke(">> " + printer.Name + " << PRINTER NO RESPONSE (프린터 응답 없음. 슬립이 출력됐는지 확인하세요.)");
        }

        return false;
    }

    private void OnAddErrorStack(string purpose, string refName, PosPrinter? printer, bool showDialog = true)
    {
        var ip = printer?.DeviceId ?? "";
        // The dialog is optional but the error-list entry is always raised, so the app's error
        // popup records the failure even when dialogs are suppressed.
        if (showDialog)
        {
            _alert.ShowError(
                $"{purpose.ToUpperInvariant()}\n" +
                "PRINT ERROR!\n" +
                "Please Check Printer Lan Cable\n" +
                $"({refName}) {printer?.Name} {ip}");
        }
        ErrorLogged?.Invoke(
            $"( {refName} ) >> {purpose.ToUpperInvariant()} << PRINTER CONNECTION ERROR!! (프린트 연결에 문제가 있습니다.)");
    }

    /// <summary>
    /// Window within which repeated kitchen slip job failures with the same key are announced only
    /// once.
    /// </summary>
    private static readonly TimeSpan KitchenSlipJobErrorDedupe = TimeSpan.FromSeconds(60);
}
