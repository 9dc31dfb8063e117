/*
 * Turns order changes, payments, table moves and reprints into printer jobs.
 * PrintUpdatedOrderAsync compares the order with the snapshot held in LastOrderStore and splits
 * the difference into added and cancelled lines. It then prints a cashier order slip through
 * PrintCashierAsync, sends new and cancelled lines to each kitchen station through
 * PrintsKitchenAsync, and stores the order as the new snapshot. Kitchen routing sets each line's
 * PrintCount as stations take it, so lines that no station claimed can be logged. Most public
 * entry points catch and log exceptions, so a printing failure is reported without being thrown
 * back into the order or payment flow.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class PrintOrchestrator
{
    private readonly PrinterService _printer;
    /// <summary>
    /// Holds the last printed snapshot per order id and the set of order-line keys already sent to
    /// a kitchen; both drive the diff in PrintUpdatedOrderAsync.
    /// </summary>
    private readonly LastOrderStore _lastOrders;
    private readonly LocalPosRepository? _local;
    private readonly SaleRepository? _sales;
    private readonly IKitchenPrintBackup? _kitchenBackup;

    /// <summary>
    /// Optional callback that picks zone targets for a cashier slip from the order and an optional
    /// table; while it is null, no slip gets zone targets.
    /// </summary>
    public Func<PosOrder, PosTable?, OrderSlipTargets?>? OrderSlipZoneResolver { get; set; }

    /// <summary>
    /// Only the printer and last-order store are required; without sales, ReprintLastAsync does
    /// nothing, without the local repository it reprints by sale only, and without a backup,
    /// kitchen jobs are not mirrored.
    /// </summary>
    public PrintOrchestrator(
        PrinterService printer,
        LastOrderStore lastOrders,
        LocalPosRepository? local = null,
        SaleRepository? sales = null,
        IKitchenPrintBackup? kitchenBackup = null)
    {
        _printer = printer;
        _lastOrders = lastOrders;
        _local = local;
        _sales = sales;
        _kitchenBackup = kitchenBackup;
    }

    public async Task PrintUpdatedOrderAsync(
        PosOrder order,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        int selectedTab,
        OrderSlipExtra? extra = null)
    {
        try
        {
        // Orders without a positive id never match a snapshot, so they are always treated as new.
        var lastIndex = order.Id > 0 ? _lastOrders.FindIndex(order.Id) : -1;
        // A new order with no lines prints nothing, but an order that has a snapshot goes on even
        // when empty, so its removed lines still print as cancellations.
        if (order.Items.Count <= 0 && lastIndex < 0) return;

        // Cloned before any printing, because kitchen routing writes PrintCount onto item objects;
        // this copy becomes the next snapshot.
        var printedOrder = OrderJson.CloneOrder(order);
        var lastOrderAtStart = _lastOrders.Find(order.Id);
        var slipType = "NEW";
        var addOrder = OrderJson.CloneOrder(order);
        addOrder.Items = new List<PosOrderItem>();
        var cancelOrder = OrderJson.CloneOrder(order);
        cancelOrder.Items = new List<PosOrderItem>();

        if (lastIndex >= 0)
        {
            slipType = "ADD";
            var lastOrder = _lastOrders.Orders[lastIndex];
            // Changed lines carry signed counts: a positive count is an addition, a negative count
            // a cancellation, and zero is dropped. For example, going from 2 to 3 of a dish yields
            // a line with count 1 on the add slip.
            foreach (var item in OrderItemPrint.GetChangedOrderItems(order.Items, lastOrder.Items))
            {
                if (item.Count > 0) addOrder.Items.Add(item);
                else if (item.Count < 0) cancelOrder.Items.Add(item);
            }
        }
        else
        {
            addOrder = OrderJson.CloneOrder(order);
        }

        // The cashier slip gets the full order as well as the split, so PrintCashierAsync can
        // choose between a changed-only slip and a whole-order slip.
        await PrintCashierAsync(order, addOrder,
            OrderItemPrint.GetCancelOrderForPrint(cancelOrder),
            slipType, menus, options, branch, selectedTab, extra).ConfigureAwait(false);

        if (addOrder.Items.Count > 0)
        {
            var unprinted = new List<PosOrderItem>();
            foreach (var item in addOrder.Items)
            {
                var key = $"{order.Id}-{item.Line}";
                if (!_lastOrders.PrintedItemKeys.Contains(key))
                {
                    unprinted.Add(item);
                    _lastOrders.PrintedItemKeys.Add(key);
                }
            }

            if (unprinted.Count > 0)
            {
                var kitchenOrder = OrderJson.CloneOrder(addOrder);
                kitchenOrder.Items = unprinted;
                await PrintsKitchenAsync(kitchenOrder, slipType, menus, options, branch, selectedTab).ConfigureAwait(false);
            }
        }

        if (cancelOrder.Items.Count > 0)
        {
            // Cancelled lines skip the printed-key filter and go to the kitchens on a CANCEL slip.
            await PrintsKitchenAsync(OrderItemPrint.GetCancelOrderForPrint(cancelOrder), "CANCEL", menus, options, branch, selectedTab).ConfigureAwait(false);
        }

        // The snapshot is replaced only if no other call stored a newer one during the awaits
        // above, so this older copy cannot overwrite it.
        if (ReferenceEquals(_lastOrders.Find(order.Id), lastOrderAtStart))
            _lastOrders.SetLastOrder(printedOrder);
        }
        catch (Exception ex)
        {
            AppLog.Error("[PRINT] PrintUpdatedOrder failed (order kept): " + ex.Message);
        }
    }

    public async Task PrintsKitchenAsync(
        PosOrder order,
        string slipType,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        int selectedTab,
        string message = "")
    {
        if (order.Items.Count <= 0) return;

        foreach (var item in order.Items)
        {
            // PrintCount starts at 0 for every line. Delivery fees, and items whose menu entry has
            // no print place, are set to 1 up front so they are not reported as unprinted.
            item.PrintCount = 0;
            if (DeliveryFee.IsDeliveryFee(item))
            {
                item.PrintCount = 1;
                continue;
            }

            var menu = KitchenPrintRouter.FindMenuItem(menus, item.ItemId);
            if (menu != null && KitchenPrintRouter.ItemPrintPlaceIds(menu).Count == 0)
                item.PrintCount = 1;
        }

        // Stations are visited in a fixed order. Each pass prints only the lines routed to its
        // place and marks them on this order.
        await PrintKitchenAsync(order, slipType, "kitchen", EnumPlaceId.Kitchen, menus, options, branch, message).ConfigureAwait(false);
        await PrintKitchenAsync(order, slipType, "kitchen2", EnumPlaceId.Kitchen2, menus, options, branch, message).ConfigureAwait(false);
        await PrintKitchenAsync(order, slipType, "bar", EnumPlaceId.Bar, menus, options, branch, message).ConfigureAwait(false);

        // With this option, takeout orders get a second, identical bar slip.
        if (options.Print2TimesBar && selectedTab == EnumTab.Takeout)
            await PrintKitchenAsync(order, slipType, "bar", EnumPlaceId.Bar, menus, options, branch, message).ConfigureAwait(false);

        await PrintKitchenAsync(order, slipType, "rice", EnumPlaceId.Rice, menus, options, branch, message).ConfigureAwait(false);

        // Lines still at 0 after all stations are logged, except on MOVE slips. Entries are
        // concatenated, e.g. "#42 id: 7 name: Soup".
        if (slipType != "MOVE")
        {
            var notPrinted = "";
            foreach (var item in order.Items)
            {
                if (item.PrintCount == 0)
                    notPrinted += $"#{order.Id} id: {item.ItemId} name: {item.Name}";
            }

            if (notPrinted.Length > 0)
                AppLog.Warn("[PRINT] " + notPrinted + " do not printed");
        }
    }

    public async Task PrintReceiptAfterPaymentAsync(
        PosOrder order,
        PosSale sale,
        SystemOption options,
        Branch branch,
        string? sellerName = null)
    {
        try
        {
        // Only this first copy may open the cash drawer; the extra copies below pass false.
        await _printer.PrintReceiptAsync(order, sale, options, branch, openCashDrawerIfCash: true, sellerName).ConfigureAwait(false);

        if (options.Print2TimesCardReceipt &&
            (sale.Type == "Credit Card" || sale.Type == "Debit"))
        {
            await _printer.PrintReceiptAsync(order, sale, options, branch, openCashDrawerIfCash: false, sellerName).ConfigureAwait(false);
        }

        // Any payment type other than Cash, Debit or Credit Card counts as e-cash for the second
        // copy.
        if (options.Print2TimesEcashReceipt &&
            sale.Type != "Cash" && sale.Type != "Debit" && sale.Type != "Credit Card")
        {
            await _printer.PrintReceiptAsync(order, sale, options, branch, openCashDrawerIfCash: false, sellerName).ConfigureAwait(false);
        }

        // The snapshot is dropped only after all copies printed; if a print throws, it stays and
        // the error is logged.
        if (order.Id > 0) _lastOrders.Remove(order.Id);
        }
        catch (Exception ex)
        {
            AppLog.Error("[PRINT] receipt after payment failed (sale kept): " + ex.Message);
        }
    }

    public async Task ReprintReceiptAsync(PosSale sale, PosOrder? order, SystemOption options, Branch branch)
    {
        try
        {
        // A local order with lines gives the detailed receipt; a missing or empty order falls back
        // to printing from the sale record alone.
        if (order != null && order.Items.Count > 0)
        {
            AppLog.Info("[reprint] print with ORDER");
            await _printer.PrintReceiptAsync(order, sale, options, branch, openCashDrawerIfCash: false).ConfigureAwait(false);
            return;
        }

        AppLog.Info("[reprint] no local order → print by SALE only");
        await _printer.PrintReceiptBySaleAsync(sale, options, branch, openCashDrawerIfCash: false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("[PRINT] reprint failed: " + ex.Message);
        }
    }

    public async Task ReprintLastAsync(SystemOption options, Branch branch)
    {
        if (_sales == null) return;
        var sale = await _sales.GetLatestSaleAsync().ConfigureAwait(false);
        if (sale == null)
        {
            AppLog.Warn("[reprint] no sale");
            return;
        }

        PosOrder? order = null;
        // The order is looked up only when the local repository exists and the sale references a
        // positive order id; otherwise the reprint is sale-only.
        if (_local != null && sale.OrderId > 0)
            order = await _local.GetOrderAsync(sale.OrderId).ConfigureAwait(false);
        await ReprintReceiptAsync(sale, order, options, branch).ConfigureAwait(false);
    }

    public async Task PrintMoveAsync(
        PosOrder order,
        string message,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        PosTable? destTable = null)
    {
        // Moves print nothing when the option skips them or the order has no lines.
        if (options.PrintSkipMove || order.Items.Count <= 0) return;
        try
        {
        // Passing the Table tab keeps the takeout double bar slip out of moves. MOVE also
        // suppresses the unprinted-line warning.
        await PrintsKitchenAsync(order, "MOVE", menus, options, branch, EnumTab.Table, message).ConfigureAwait(false);
        // The cashier copy resolves zone targets against the destination table when one is given.
        await _printer.PrintOrderSlipAsync("Cashier", order, EnumPlaceId.Cashier, "MOVE", menus, options, branch, false, false, zoneTargets: ZoneTargets(order, "MOVE", destTable)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("[PRINT] move slip failed (order kept): " + ex.Message);
        }
    }

    public async Task PrintSummaryAsync(
        IReadOnlyList<PosSale> sales,
        string displayDate,
        string printOnDate,
        SystemOption options,
        Branch branch)
    {
        try
        {
        await _printer.PrintSummaryAsync(sales, displayDate, printOnDate, options, branch).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("[PRINT] sales summary failed: " + ex.Message);
        }
    }

    public async Task ReprintOrderSlipAsync(
        PosOrder order,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        OrderSlipExtra? extra = null,
        PosTable? table = null)
    {
        if (order.Items.Count <= 0) return;
        try
        {
        // Reprints always show prices and subtotal, whatever the customer-slip options say. Zone
        // targets are resolved only when a table is supplied.
        await _printer.PrintOrderSlipAsync("Order Slip", order, EnumPlaceId.Cashier, "NEW", menus, options, branch, showSubtotal: true, itemWithPrice: true, extra: extra, zoneTargets: table != null ? ZoneTargets(order, "NEW", table) : null).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("[PRINT] order reprint failed (order kept): " + ex.Message);
        }
    }

    public Task ReprintTakeoutOrderAsync(
        PosOrder order,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        OrderSlipExtra? extra = null)
    {
        // No table is passed, so takeout reprints never get zone targets.
        return ReprintOrderSlipAsync(order, menus, options, branch, extra);
    }

    public Task OpenCashDrawerAsync()
    {
        return _printer.OpenCashDrawerAsync();
    }

    public void RemoveLastOrder(int orderId)
    {
        // Snapshots exist only for positive ids, so other ids are ignored.
        if (orderId > 0) _lastOrders.Remove(orderId);
    }

    private async Task PrintKitchenAsync(
        PosOrder order,
        string slipType,
        string purpose,
        int placeId,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        string message)
    {
        // Keeps only the lines routed to this place. When none remain, the station gets no slip,
        // no backup and no marking.
        var printed = KitchenPrintRouter.GetFilterOrder(order, placeId, menus, branch.Sn);
        if (printed.Items.Count <= 0) return;

        // The backup is sent before the printer call, so it goes out even if that print fails.
        _kitchenBackup?.SendKitchenPrintBackup(printed, placeId, slipType, purpose, message);
        MarkupPrint(order, printed);

        // CANCEL slips print without the retry prompt and error dialogs; their failures are still
        // logged.
        await _printer.PrintKitchenAsync(purpose, printed, placeId, slipType, menus, options, branch, message, alertOnFail: slipType != "CANCEL")
            .ConfigureAwait(false);
    }

    private static void MarkupPrint(PosOrder order, PosOrder printedOrder)
    {
        foreach (var printed in printedOrder.Items)
        {
            // Lines are matched by line number against the order passed in, and only the first
            // match is marked, so a line printed at any station stops counting as unprinted.
            var index = order.Items.FindIndex(x => x.Line == printed.Line);
            if (index >= 0) order.Items[index].PrintCount = 1;
        }
    }

    private async Task PrintCashierAsync(
        PosOrder order,
        PosOrder addOrder,
        PosOrder cancelOrder,
        string slipType,
        IReadOnlyList<MenuItem> menus,
        SystemOption options,
        Branch branch,
        int selectedTab,
        OrderSlipExtra? extra)
    {
        // Both price display and subtotal follow the same option.
        var itemWithPrice = options.ShowAmountDueInCustomerOrderRecipt;
        var showSubtotal = options.ShowAmountDueInCustomerOrderRecipt;

        // The Table tab always qualifies, Takeout only when takeout order slips are enabled, and
        // every other tab is skipped; the customer receipt option must also be on.
        if ((selectedTab != EnumTab.Table && (selectedTab != EnumTab.Takeout || !options.PrintTakeoutOrder)) || !options.UseCustomerReceipt)
            return;

        // In first-order-only mode, follow-up additions never print a customer slip.
        if (options.OrderSlipFirstOrderOnly && slipType == "ADD") return;

        // Changed-only mode prints separate slips for additions and cancellations. The
        // cancellation slip carries no zone targets.
        if (options.ShowChangedOnlyInCustomerOrderRecipt)
        {
            if (addOrder.Items.Count > 0)
            {
                await _printer.PrintOrderSlipAsync("Order Slip", addOrder, EnumPlaceId.Cashier, slipType, menus, options, branch,
                    showSubtotal: showSubtotal, itemWithPrice: itemWithPrice, extra: extra, zoneTargets: ZoneTargets(order, slipType))
                    .ConfigureAwait(false);
            }

            if (cancelOrder.Items.Count > 0)
            {
                await _printer.PrintOrderSlipAsync("Order Slip", cancelOrder, EnumPlaceId.Cashier, "CANCEL", menus, options, branch,
                    showSubtotal: showSubtotal, itemWithPrice: itemWithPrice, extra: extra)
                    .ConfigureAwait(false);
            }
        }
        else
        {
            // In whole-order mode, zone targets are dropped whenever anything was cancelled.
            var hasCancel = cancelOrder.Items.Count > 0;
            await _printer.PrintOrderSlipAsync("Order Slip", order, EnumPlaceId.Cashier, slipType, menus, options, branch,
                showSubtotal: showSubtotal, itemWithPrice: itemWithPrice, extra: extra, zoneTargets: hasCancel ? null : ZoneTargets(order, slipType))
                .ConfigureAwait(false);
        }
    }

    private OrderSlipTargets? ZoneTargets(PosOrder order, string slipType, PosTable? table = null)
    {
        // CANCEL slips never get zone targets, and neither does any slip while no resolver is set.
        if (slipType == "CANCEL" || OrderSlipZoneResolver == null)
            return null;

        try
        {
            return OrderSlipZoneResolver(order, table);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[PRINT][ORDER_SLIP_ZONE] resolve failed: " + ex.Message);
            return null;
        }
    }
}
