using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Builds what a payment stores and uploads: the order as it is closed, the tb_sales row, the
/// member's purchase event and the order payload of the upload.
/// </summary>
public static class SaleBuilder
{
    /// <summary>
    /// A copy of the order (same id) with its new lines numbered, its totals recalculated at the
    /// service-charge rate, and marked done; the original stays as the screen holds it.
    /// </summary>
    public static PosOrder PrepareOrderForPayment(PosOrder order, decimal sscRate)
    {
        var clone = Helpers.OrderJson.CloneOrder(order);
        OrderService.SetOrderItemLine(clone);
        var hasServiceCharge = clone.HasServiceCharge == 1;
        OrderCalc.CalcItemTotals(clone.Items, clone.DiscountData, clone.AmountDue, hasServiceCharge, sscRate);
        var totals = OrderCalc.CalcOrderTotals(clone.Items, hasServiceCharge, sscRate);
        clone.AmountDue = totals.AmountDue;
        clone.AmountDis = totals.Discount;
        clone.AmountSubtotal = totals.Subtotal;
        clone.AmountTax = totals.Sst;
        clone.AmountServiceCharge = totals.Ssc;
        clone.Status = EnumOrderStatus.Done;
        return clone;
    }

    public static PosSale Build(PosOrder order, string paymentMethod, PaymentPayData payData, decimal amountDue,
        CashupApplyResult cashup, int sequence, int sellerPersonId, string? serviceType) => new()
    {
        OrderId = order.Id,
        DailyId = order.DailyId,
        RefName = order.RefName,
        Items = order.Items,
        Type = paymentMethod,
        ServiceType = serviceType ?? "R",
        AmountDue = amountDue,
        RoundedDue = OrderCalc.GetRoundedDue(amountDue),
        AmountDis = order.AmountDis,
        AmountTendered = cashup.AmountTendered,
        AmountSubtotal = order.AmountSubtotal,
        AmountTax = order.AmountTax,
        AmountServiceCharge = order.AmountServiceCharge,
        AmountVoucher = cashup.AmountVoucher,
        ChangeDue = cashup.ChangeDue,
        Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        ExtraCharge = order.ExtraCharge,
        Status = EnumSaleStatus.Complete,
        Synced = 0,
        SellerPersonId = sellerPersonId,
        DisBarcode = order.DisBarcode,
        DiscountData = order.DiscountData,
        Details = cashup.Details,
        TaxData = OrderCalc.FormatTaxData(order),
        ZeroRated = order.ZeroRated,
        TransactionId = payData.TransationOrderId ?? "",
        Sequence = sequence,
        VoucherLabel = payData.VoucherLabel ?? "",
        PartySize = order.PartySize,
        SignReceipt = order.SignReceipt,
        SeniorInfo = order.SeniorInfo,
    };

    /// <summary>The member who paid, for points; null when no member card was given.</summary>
    public static PurchaseEvent? BuildPurchaseEvent(PaymentPayData payData, string method) =>
        string.IsNullOrWhiteSpace(payData.Barcode) ? null : new PurchaseEvent { Barcode = payData.Barcode.Trim() };

    public static SaleOrderPayload BuildOrderPayload(PosSale sale, PosOrder order) => new()
    {
        SaleIdLocalDb = sale.Id,
        OrderIdLocalDb = order.Id,
        DailyId = order.DailyId,
        Items = order.Items,
        AmountDis = order.AmountDis,
        AmountDue = order.AmountDue,
        AmountDueGroup = order.AmountDueGroup,
        Status = order.Status,
        ExtraCharge = order.ExtraCharge,
        Takeout = order.Takeout,
        Delivery = order.Delivery,
        Updated = order.Updated,
        GroupId = order.GroupId,
        DisValue = order.DisValue,
        DisType = order.DisType,
        DisBarcode = order.DisBarcode,
        DiscountData = order.DiscountData,
        SaleTime = sale.Created,
    };
}
