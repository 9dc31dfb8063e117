using System.Globalization;
using System.Text.Json;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// The delivery fee as an order line: marked by <see cref="PosOrderItem.FeeKind"/>, left out of
/// discounts and service charge, and compared with the total an online order was paid with.
/// </summary>
public static class DeliveryFee
{
    public const string Kind = "delivery";

    public static bool IsDeliveryFee(PosOrderItem item) => item.FeeKind == Kind;

    public static bool HasDeliveryFee(IEnumerable<PosOrderItem> items) => items.Any(IsDeliveryFee);

    public static IList<PosOrderItem> WithoutDeliveryFee(IEnumerable<PosOrderItem> items) =>
        items.Where(item => !IsDeliveryFee(item)).ToList();

    /// <summary>The amount due less the fee lines' own amount.</summary>
    public static decimal AmountDueExcludingFee(decimal amountDue, IEnumerable<PosOrderItem> items) =>
        amountDue - items.Where(IsDeliveryFee).Sum(item => item.AmountDue);

    /// <summary>The fee item of the online order, else the branch's.</summary>
    public static int ResolveItemId(OnlineOrderDraft row, int branchDeliveryFeeItemId) =>
        row.DeliveryFeeItemId > 0 ? row.DeliveryFeeItemId : branchDeliveryFeeItemId;

    /// <summary>
    /// The fee line of an online order, priced as the order sent it and taxed like any line.
    /// </summary>
    public static PosOrderItem? BuildItem(ExternalLine line, string menuName, decimal sst, int sstWithPrice)
    {
        if (line.Price <= 0m)
            return null;
        var item = new PosOrderItem
        {
            ItemId = line.ItemId,
            Name = string.IsNullOrWhiteSpace(menuName) ? (string.IsNullOrWhiteSpace(line.Name) ? "Delivery fee" : line.Name) : menuName,
            FeeKind = Kind,
            Price = line.Price,
            Count = 1,
            Individual = 1,
            Takeout = true,
            Sst = sst,
            DisType = "1",
            DisValue = "",
            Addons = [],
        };
        OrderCalc.ApplyTax(item, sstWithPrice == 1);
        return item;
    }

    /// <summary>
    /// The grand total in an online order's payload ("grand_total", "grandTotal" or "total");
    /// null when the payload carries none.
    /// </summary>
    public static decimal? OnlineGrandTotal(string? orderJson)
    {
        if (string.IsNullOrWhiteSpace(orderJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(orderJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var key in new[] { "grand_total", "grandTotal", "total" })
            {
                if (!doc.RootElement.TryGetProperty(key, out var value))
                    continue;
                var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
                if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var total))
                    return total;
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>"online 25.00 / POS 24.50", or null when they agree to the cent.</summary>
    public static string? DescribeMismatch(decimal online, decimal pos) =>
        Math.Abs(online - pos) < 0.01m
            ? null
            : "online " + online.ToString("0.00", CultureInfo.InvariantCulture) + " / POS " + pos.ToString("0.00", CultureInfo.InvariantCulture);
}
