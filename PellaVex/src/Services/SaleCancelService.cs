using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>What a void or rollback did; Message is shown to the cashier as it is.</summary>
public sealed record SaleCancelResult(bool Success, string Message);

/// <summary>
/// Voids paid sales and rolls a sale back onto its table. Local first, like a payment: the sale
/// status and the cash-up are saved before the server hears of it, and the cash-up stays marked
/// for resend until the server has it.
/// </summary>
public sealed class SaleCancelService
{
    private readonly SaleRepository _sales;
    private readonly LocalPosRepository _local;
    private readonly ISaleTransport _transport;

    public SaleCancelService(SaleRepository sales, LocalPosRepository local, ISaleTransport transport)
    {
        _sales = sales;
        _local = local;
        _transport = transport;
    }

    /// <summary>
    /// Cancels every sale still complete (status 0) and takes its amounts back out of the given
    /// cash-up. Success means the local void happened; a failed upload only changes the message,
    /// since the resend mark and the unsynced sale carry it later.
    /// </summary>
    public async Task<SaleCancelResult> VoidAsync(
        IReadOnlyList<PosSale> sales,
        PosCashup cashup,
        string token,
        CancellationToken cancellationToken = default)
    {
        var voided = new List<PosSale>();
        foreach (var sale in sales)
        {
            // A sale already suspended or cancelled was taken out of the cash-up before.
            if (!SaleListRules.CanVoid(sale))
                continue;
            await _sales.UpdateSaleStatusAsync(sale.Id, EnumSaleStatus.Cancel, cancellationToken).ConfigureAwait(false);
            sale.Status = EnumSaleStatus.Cancel;
            Reverse(cashup, sale);
            voided.Add(sale);
        }

        if (voided.Count == 0)
            return new SaleCancelResult(false, "No sale to void");

        await _sales.UpdateCashupAsync(cashup, cancellationToken).ConfigureAwait(false);
        // Marked after the local save and before the request, so a crash or failure leaves the
        // day owed a push.
        var pending = _sales.CashupResend.Mark(cashup.Day);

        // Sales the server never received have no sale_id; they reach it through sync2, with
        // their status already 2.
        var saleIds = voided.Where(s => s.SaleId > 0).Select(s => s.SaleId).ToList();
        bool sent;
        try
        {
            sent = await _transport.PutSalesStatusAsync(saleIds, cashup, token, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // As in PaymentService, an upload error must not undo or hide the local void.
            AppLog.Warn($"[Sale] void status upload exception: {ex.Message}");
            sent = false;
        }

        if (sent)
            _sales.CashupResend.Clear(pending);
        AppLog.Info($"[Sale] Voided ids={string.Join(",", voided.Select(s => s.Id))} uploaded={sent}");

        var count = voided.Count.ToString(CultureInfo.InvariantCulture);
        return new SaleCancelResult(true, sent
            ? $"Voided {count} sale(s)"
            : $"Voided {count} sale(s); server update pending");
    }

    /// <summary>
    /// Voids a dine-in sale and opens its order again on the table it was paid from. The table is
    /// checked first, so nothing is voided when the order has nowhere to go.
    /// </summary>
    public async Task<SaleCancelResult> RollbackAsync(
        PosSale sale,
        ISaleRollbackHost host,
        PosCashup cashup,
        string token,
        CancellationToken cancellationToken = default)
    {
        if (!SaleListRules.CanRollback(sale))
            return new SaleCancelResult(false, "This sale cannot be rolled back");

        // The interface says non-null, but the host returns null when no table has the name.
        PosTable? table = host.FindTableByRefName(sale.RefName);
        if (table is null)
            return new SaleCancelResult(false, $"Table {sale.RefName} not found");
        // The same occupied test the floor uses; restoring onto a seated table would overwrite its
        // order.
        if (table.Status is EnumTableStatus.Ordered or EnumTableStatus.Cooked || table.OrderId > 0)
            return new SaleCancelResult(false, $"Table {sale.RefName} is in use");

        var voided = await VoidAsync([sale], cashup, token, cancellationToken).ConfigureAwait(true);
        if (!voided.Success)
            return voided;

        // Paid orders stay in tb_orders, so the original order, with its lines and creation time,
        // is preferred. One with no lines would make SaveTableOrderAsync free the table instead.
        var order = await _local.GetOrderAsync(sale.OrderId, cancellationToken).ConfigureAwait(true);
        if (order is null || order.Items.Count == 0)
            order = OrderFromSale(sale);
        order.RefId = table.Id;
        order.RefName = table.DisplayName;
        order.Status = EnumOrderStatus.Ordered;

        await _local.SaveTableOrderAsync(table, order, cancellationToken).ConfigureAwait(true);
        host.ApplyRestoredTable(table, order);
        AppLog.Info($"[Sale] Rolled back id={sale.Id} to table={table.Id} order={order.Id}");
        return new SaleCancelResult(true, $"{voided.Message}; order returned to {table.DisplayName}");
    }

    /// <summary>
    /// The reverse of a payment's cash-up entry, split by payment type the way
    /// SalePaySummary.ApplySale counts a sale: the voucher part first, the rest by type, and one
    /// sale off each count it was added to.
    /// </summary>
    private static void Reverse(PosCashup cashup, PosSale sale)
    {
        var voucher = sale.AmountVoucher;
        var paid = sale.AmountDue - voucher;

        if (voucher > 0m)
        {
            cashup.AmountVoucher -= voucher;
            cashup.CountVoucher--;
        }

        if (sale.Type == EnumPaymentMethod.Cash)
        {
            cashup.AmountCash -= paid;
            cashup.CountCash--;
        }
        else if (sale.Type == EnumPaymentMethod.Card || sale.Type == EnumPaymentMethod.Debit)
        {
            cashup.AmountCard -= paid;
            cashup.CountCard--;
        }
        else if (sale.Type == EnumPaymentMethod.CashCard && !string.IsNullOrWhiteSpace(sale.Details))
        {
            // Details holds "cash,card" tendered; the cash part is what is left after the card,
            // so change given back is not counted as cash taken.
            var parts = sale.Details.Split(',');
            var card = parts.Length > 1 ? ParseDec(parts[1]) : 0m;
            cashup.AmountCash -= sale.AmountDue - card;
            cashup.AmountCard -= card;
            cashup.CountCash--;
            cashup.CountCard--;
        }
        else
        {
            cashup.AmountECash -= paid;
            cashup.CountECash--;
        }

        cashup.AmountTotal -= sale.AmountDue;
        cashup.CountTotal--;
    }

    /// <summary>
    /// Stands in for an order that is gone from tb_orders (cleared past data): the sale keeps the
    /// lines, discounts and totals. Id 0 makes SaveTableOrderAsync insert it as a new order.
    /// </summary>
    private static PosOrder OrderFromSale(PosSale sale) => new()
    {
        DailyId = sale.DailyId,
        Items = sale.Items,
        DiscountData = sale.DiscountData,
        DisBarcode = sale.DisBarcode,
        AmountDis = sale.AmountDis,
        AmountDue = sale.AmountDue,
        AmountSubtotal = sale.AmountSubtotal,
        AmountTax = sale.AmountTax,
        AmountServiceCharge = sale.AmountServiceCharge,
        HasServiceCharge = sale.AmountServiceCharge > 0m ? 1 : 0,
        ExtraCharge = sale.ExtraCharge,
        // New lines added after the rollback continue after the sale's highest line number.
        LastOrderItemLine = sale.Items.Count > 0 ? sale.Items.Max(i => i.Line) : 0,
        SignReceipt = sale.SignReceipt,
        SeniorInfo = sale.SeniorInfo,
        ZeroRated = sale.ZeroRated,
        PartySize = sale.PartySize,
    };

    private static decimal ParseDec(string raw) =>
        decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
