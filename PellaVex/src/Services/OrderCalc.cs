/*
 * Computes POS money values on order lines and the order header: net price and SST per line, line
 * and order discounts, SST after discount, per-line amount due, header totals, 5-sen rounding and
 * an SST summary by rate. All state lives on the passed PosOrderItem, PosOrderAddonItem and
 * PosDiscount objects, which are changed in place. ApplyTax must set PriceNet first;
 * CalcItemTotals then runs discounts, SST and amount due in that order, since each step reads
 * fields the previous one writes, and CalcOrderTotals sums the results. Delivery-fee lines get no
 * line discount, are kept out of order-discount sharing and get no line service charge.
 */
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Per-item and order totals. Money amounts are rounded to 2dp.
/// </summary>
public static class OrderCalc
{
    /// <summary>Apply tax values (net price and SST) for any POS line type.</summary>
    public static T ApplyItemTaxValues<T>(T item, bool priceWithTax) where T : class
    {
        // Dispatches on the runtime type; any other class is returned unchanged.
        switch (item)
        {
            case PosOrderItem orderItem:
                ApplyTax(orderItem, priceWithTax);
                break;
            case PosOrderAddonItem addon:
                ApplyTax(addon, priceWithTax);
                break;
        }

        return item;
    }

    public static void ApplyTax(PosOrderItem item, bool priceWithTax)
    {
        // The SstAmount set here is for one unit at Price; RebuildSstAmount later replaces it with
        // a value based on count and discount.
        var (net, sst) = ComputeNetAndSst(item.Price, item.Sst, priceWithTax);
        item.PriceNet = net;
        item.SstAmount = sst;
    }

    public static void ApplyTax(PosOrderAddonItem item, bool priceWithTax)
    {
        var (net, sst) = ComputeNetAndSst(item.Price, item.Sst, priceWithTax);
        item.PriceNet = net;
        item.SstAmount = sst;
    }

    /// <summary>
    /// sstRate is a percentage. Tax-inclusive example: price 10.60 at 6 gives net 10.60 / 1.06 =
    /// 10.00 and SST 10.60 - 10.00 = 0.60; taking SST as gross minus net keeps net + SST equal to
    /// the gross. Tax-exclusive example: price 10.00 at 6 gives net 10.00 and SST 0.60.
    /// </summary>
    public static (decimal Net, decimal Sst) ComputeNetAndSst(decimal price, decimal sstRate, bool priceWithTax)
    {
        var gross = price;
        var net = priceWithTax
            ? Money.Round2(gross / (1 + sstRate / 100m))
            : gross;
        var sst = priceWithTax
            ? Money.Round2(gross - net)
            : Money.Round2(net * sstRate / 100m);
        return (net, sst);
    }

    /// <summary>
    /// Per-line discounts, then order discounts (percent off subtotal or fixed amount) shared across lines.
    /// </summary>
    public static void RebuildDiscounts(
        IList<PosOrderItem> items,
        IList<PosDiscount> discountData,
        decimal orderAmountDue)
    {
        // Resets both discount fields before recomputing, so calling this again does not stack
        // discounts. DisType "1" is a fixed amount; "0" is a percent of PriceNet times Count, with
        // Count 0 treated as 1; any other type leaves no line discount. An unparsable DisValue
        // yields 0. Example: PriceNet 5.00, Count 3, DisValue "10" gives 15.00 * 10 / 100 = 1.50.
        foreach (var item in items)
        {
            item.SharedDiscount = 0m;
            item.AmountDis = 0m;

            if (DeliveryFee.IsDeliveryFee(item))
                continue;

            if (item.DisType == "1")
            {
                item.AmountDis = decimal.TryParse(item.DisValue, out var fixedAmt) ? fixedAmt : 0m;
            }
            else if (item.DisType == "0")
            {
                decimal.TryParse(item.DisValue, out var pct);
                decimal baseUnit = item.PriceNet * (item.Count == 0 ? 1 : item.Count);
                item.AmountDis = Money.Round2(baseUnit * pct / 100m);
            }
        }

        // Add-on discounts only accumulate through += below, so they must be cleared here first or
        // repeated calls would add up.
        foreach (var item in items)
        {
            if (item.Addons is not null)
                foreach (var addon in item.Addons)
                    addon.AmountDis = 0m;
        }

        // Order discounts are shared only over lines that are not delivery fees.
        IList<PosOrderItem> discountScope = DeliveryFee.HasDeliveryFee(items)
            ? DeliveryFee.WithoutDeliveryFee(items)
            : items;

        // With nothing to share against, this returns before any PosDiscount is touched, so their
        // AmountDis and AmountPoints keep earlier values.
        if (GetSubtotalWithAddons(discountScope) == 0m)
            return;

        foreach (var d in discountData)
        {
            if (d.DisValue <= 0m)
                continue;

            // A rewards-points entry is computed against the amount due less any delivery fee and
            // is not spread onto lines.
            if (d.Name == "RewardsPoints")
            {
                d.AmountPoints = GetAmountPoints(
                    DeliveryFee.AmountDueExcludingFee(orderAmountDue, items),
                    d.DisValue,
                    d.DisType);
                continue;
            }

            var amountDis = GetAmountDis(discountScope, d.DisValue, d.DisType);
            d.AmountDis = amountDis;

            // Gathers every line and add-on with a positive PriceNet times Count as one flat list
            // of rows; the object target is cast back by the IsAddon flag.
            var discountable = new List<(bool IsAddon, object Target, decimal RowAmount)>();
            foreach (var item in discountScope)
            {
                var itemAmount = item.PriceNet * item.Count;
                if (itemAmount > 0m)
                    discountable.Add((false, item, itemAmount));

                if (item.Addons is null)
                    continue;
                foreach (var addon in item.Addons)
                {
                    var addonAmount = addon.PriceNet * addon.Count;
                    if (addonAmount > 0m)
                        discountable.Add((true, addon, addonAmount));
                }
            }

            var totalRow = discountable.Sum(x => x.RowAmount);
            if (totalRow == 0m)
                continue;

            // Each row gets its rounded proportional share and the last row takes whatever is
            // left, so the shares sum exactly to amountDis. Example: 1.00 over three rows of 10.00
            // each gives 0.33, 0.33 and 0.34.
            var remainingDis = amountDis;
            for (var idx = 0; idx < discountable.Count; idx++)
            {
                var (isAddon, target, rowAmount) = discountable[idx];
                var isLast = idx == discountable.Count - 1;
                var rowShare = rowAmount / totalRow;
                var share = isLast ? remainingDis : Money.Round2(amountDis * rowShare);

                if (isAddon)
                {
                    ((PosOrderAddonItem)target).AmountDis += share;
                }
                else
                {
                    // A main line records the share in SharedDiscount as well as AmountDis;
                    // add-ons only have AmountDis.
                    var line = (PosOrderItem)target;
                    line.SharedDiscount += share;
                    line.AmountDis += share;
                }

                remainingDis -= share;
            }
        }
    }

    /// <summary>Recalculate SST after discount.</summary>
    public static void RebuildSstAmount(IList<PosOrderItem> items)
    {
        foreach (var item in items)
        {
            // SST is recomputed on the discounted amount for every line and add-on, replacing the
            // unit value from ApplyTax.
            RebuildLineSst(item.PriceNet, item.AmountDis, item.Count, item.Sst, v => item.SstAmount = v);

            if (item.Addons is not null)
            {
                foreach (var addon in item.Addons)
                {
                    RebuildLineSst(
                        addon.PriceNet,
                        addon.AmountDis,
                        addon.Count,
                        addon.Sst,
                        v => addon.SstAmount = v);
                }
            }
        }
    }

    /// <summary>Per-line amount due.</summary>
    public static void RebuildAmountDue(IList<PosOrderItem> items, bool hasServiceCharge, decimal sscRate = 10m)
    {
        // Amount due is PriceNet times Count, less AmountDis, plus SstAmount, plus service charge
        // on the pre-tax amount. Example: 10.00 x 2 less 2.00 is 18.00; with SST 1.08 and a 10%
        // charge of 1.80 the line is 20.88.
        foreach (var item in items)
        {
            // A line with no positive count is zeroed together with all its add-ons, whatever
            // their own counts.
            if (item.Count <= 0)
            {
                item.AmountDue = 0m;
                if (item.Addons is not null)
                    foreach (var a in item.Addons)
                        a.AmountDue = 0m;
                continue;
            }

            var amountBeforeTax = item.PriceNet * item.Count - item.AmountDis;
            var sst = item.SstAmount;
            var ssc = hasServiceCharge && !DeliveryFee.IsDeliveryFee(item)
                ? amountBeforeTax * sscRate / 100m
                : 0m;
            item.AmountDue = Money.Round2(amountBeforeTax + sst + ssc);

            if (item.Addons is null)
                continue;

            foreach (var addon in item.Addons)
            {
                if (addon.Count <= 0)
                {
                    addon.AmountDue = 0m;
                    continue;
                }

                var addonBase = addon.PriceNet * addon.Count - addon.AmountDis;
                var addonSst = addon.SstAmount;
                // Add-ons get the service charge whenever it is on, with no delivery-fee check.
                var addonSsc = hasServiceCharge
                    ? addonBase * sscRate / 100m
                    : 0m;
                addon.AmountDue = Money.Round2(addonBase + addonSst + addonSsc);
            }
        }
    }

    /// <summary>
    /// Full per-line pipeline (discounts → SST → amountDue). Call after the caller
    /// has set net price and base <c>SstAmount</c> on each line (e.g. <see cref="ApplyTax(PosOrderItem, bool)"/>).
    /// </summary>
    /// <param name="sscRate">
    /// Service charge rate applied to each line when <paramref name="hasServiceCharge"/> is true.
    /// </param>
    public static void CalcItemTotals(
        IList<PosOrderItem> items,
        IList<PosDiscount>? discountData = null,
        decimal orderAmountDue = 0m,
        bool hasServiceCharge = false,
        decimal sscRate = 10m)
    {
        // The order matters: SST needs AmountDis from the discount pass, and amount due needs the
        // rebuilt SstAmount.
        RebuildDiscounts(items, discountData ?? [], orderAmountDue);
        RebuildSstAmount(items);
        RebuildAmountDue(items, hasServiceCharge, sscRate);
    }

    /// <summary>
    /// Order header totals from priced lines (call after <see cref="CalcItemTotals"/>).
    /// </summary>
    /// <param name="sscRate">
    /// Service charge rate as a percentage (10 = 10%).
    /// </param>
    public static OrderTotals CalcOrderTotals(IList<PosOrderItem> items, bool hasServiceCharge,
        decimal sscRate = 10m)
    {
        // Each component is rounded per line and add-on before summing, so totals match what the
        // lines show. AmountDue is the sum of line values, which already hold line service charge;
        // Ssc is instead recomputed from the header figures.
        decimal subtotal = 0, discount = 0, sst = 0, amountDue = 0;
        foreach (var item in items)
        {
            var itemAmount = item.PriceNet * item.Count;
            subtotal += Money.Round2(itemAmount);
            discount += Money.Round2(item.AmountDis);
            sst += Money.Round2(item.SstAmount);
            amountDue += Money.Round2(item.AmountDue);
            if (item.Addons is not null)
            {
                foreach (var addon in item.Addons)
                {
                    subtotal += Money.Round2(addon.PriceNet * addon.Count);
                    discount += Money.Round2(addon.AmountDis);
                    sst += Money.Round2(addon.SstAmount);
                    amountDue += Money.Round2(addon.AmountDue);
                }
            }
        }

        subtotal = Money.Round2(subtotal);
        discount = Money.Round2(discount);
        sst = Money.Round2(sst);
        amountDue = Money.Round2(amountDue);

        // SSC excludes delivery fee.
        var sscBasis = Money.Round2(subtotal - discount);
        // Only the delivery-fee line itself counts here, net of its discount; its add-ons stay in
        // the basis. Example: subtotal 50.00, discount 5.00, delivery 5.00 leaves 40.00, and at
        // 10% Ssc is 4.00.
        decimal deliveryFeeAmount = 0m;
        foreach (var item in items)
        {
            if (DeliveryFee.IsDeliveryFee(item))
                deliveryFeeAmount += Money.Round2(item.PriceNet * item.Count) - Money.Round2(item.AmountDis);
        }

        var sscBasisExcludingDeliveryFee =
            deliveryFeeAmount != 0m ? Money.Round2(sscBasis - deliveryFeeAmount) : sscBasis;

        var ssc = Money.Round2(hasServiceCharge
            ? sscBasisExcludingDeliveryFee * sscRate / 100m
            : 0m);

        return new OrderTotals
        {
            Subtotal = subtotal,
            Discount = discount,
            Sst = sst,
            Ssc = ssc,
            AmountDue = amountDue
        };
    }

    /// <summary>
    /// Same sum as GetSubtotalWithAddons: PriceNet times Count over lines and add-ons, rounded once
    /// at the end.
    /// </summary>
    public static decimal GetSubtotal(IList<PosOrderItem> items)
    {
        decimal subtotal = 0;
        foreach (var item in items)
        {
            subtotal += item.PriceNet * item.Count;
            if (item.Addons is not null)
            {
                foreach (var addon in item.Addons)
                    subtotal += addon.PriceNet * addon.Count;
            }
        }

        return Money.Round2(subtotal);
    }

    /// <summary>
    /// Moves a rounding difference of at most 0.01 onto the last line so lines sum to the expected amount due.
    /// </summary>
    public static void ApplyRoundingCompensation(IList<PosOrderItem> items, decimal expectedAmountDue)
    {
        if (items is null || items.Count == 0)
            return;

        // Flattens lines with each item followed by its add-ons, so the last entry is the last
        // item's last add-on when it has any.
        var lines = new List<object>();
        foreach (var item in items)
        {
            lines.Add(item);
            if (item.Addons is not null)
                foreach (var addon in item.Addons)
                    lines.Add(addon);
        }

        decimal sum = 0m;
        foreach (var line in lines)
        {
            switch (line)
            {
                case PosOrderItem oi:
                    // Each line's AmountDue is rounded in place before summing, so the lines
                    // change even when no difference is applied.
                    oi.AmountDue = Money.Round2(oi.AmountDue);
                    sum += oi.AmountDue;
                    break;
                case PosOrderAddonItem ai:
                    ai.AmountDue = Money.Round2(ai.AmountDue);
                    sum += ai.AmountDue;
                    break;
            }
        }

        sum = Money.Round2(sum);
        var diff = Money.Round2(expectedAmountDue - sum);

        // Gaps above 0.01 are left alone. Example: expected 30.00 with lines summing to 29.99
        // gives diff 0.01, which is added to the last line.
        if (Math.Abs(diff) > 0.01m)
            return;

        if (diff == 0m)
            return;

        var last = lines[^1];
        switch (last)
        {
            case PosOrderItem lastItem:
                lastItem.AmountDue = Money.Round2(lastItem.AmountDue + diff);
                break;
            case PosOrderAddonItem lastAddon:
                lastAddon.AmountDue = Money.Round2(lastAddon.AmountDue + diff);
                break;
        }
    }

    /// <summary>
    /// Rounds to 5 sen by the last digit: 0–2 drops to 0, 3–7 becomes 5, 8–9 goes up to the next 10 sen.
    /// e.g. 12.99 → 13.00, 0.03 → 0.05.
    /// </summary>
    public static decimal RoundUp(decimal amount)
    {
        var amountRound = Money.Round2(amount).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (amountRound.Length < 4)
            return 0m;

        var arrAmount = amountRound.ToCharArray();
        // The last character is the single-sen digit and the one before it the tenths digit,
        // turned into 0.x. Example: 7.22 gives 7 + 0.2 + 0 = 7.20.
        var lastDigit = int.Parse(arrAmount[^1].ToString());
        var secondLastDigit = int.Parse(arrAmount[^2].ToString()) / 10m;

        decimal amountAdded;
        if (lastDigit <= 2)
            amountAdded = 0m;
        else if (lastDigit <= 7)
            amountAdded = 0.05m;
        else
            amountAdded = 0.1m;

        // Floor removes the whole sen part, then the tenths digit and the 5-sen step are added
        // back; e.g. 12.98 is 12 + 0.9 + 0.1 = 13.00, 12.43 is 12 + 0.4 + 0.05 = 12.45. Negative
        // amounts are rounded on their magnitude and keep their sign.
        var rounded = Money.Round2(amount);
        return Math.Sign(rounded) * Money.Round2(Math.Floor(Math.Abs(rounded)) + secondLastDigit + amountAdded);
    }

    /// <summary>
    /// Same result as RoundUp.
    /// </summary>
    public static decimal GetRoundedDue(decimal amountDue) => RoundUp(amountDue);

    /// <summary>
    /// Sums SstAmount per distinct rate across lines and add-ons, in first-seen order, and rounds
    /// each total only at the end.
    /// </summary>
    public static List<TaxRateAmount> GetTaxSummaryByRate(PosOrder order)
    {
        var taxes = new List<TaxRateAmount>();
        foreach (var item in order.Items)
        {
            AddTax(taxes, item.Sst, item.SstAmount);
            if (item.Addons is not null)
            {
                foreach (var addon in item.Addons)
                    AddTax(taxes, addon.Sst, addon.SstAmount);
            }
        }

        return taxes.Select(x => new TaxRateAmount { SstP = x.SstP, Sst = Money.Round2(x.Sst) }).ToList();
    }

    public static string FormatTaxData(PosOrder order)
    {
        var taxData = GetTaxSummaryByRate(order);
        // Each entry is written as rate, comma, amount with at most two decimals and trailing
        // zeros dropped, joined by ';' with invariant culture. Example: 1.50 at 6 and 2.00 at 8
        // give "6,1.5;8,2".
        return string.Join(';', taxData.Select(d =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{d.SstP},{d.Sst:0.##}")));
    }

    private static void AddTax(List<TaxRateAmount> taxes, decimal rate, decimal amount)
    {
        var i = taxes.FindIndex(x => x.SstP == rate);
        if (i >= 0)
        {
            // The entry at the matching index is replaced with a new one holding the running sum.
            taxes[i] = new TaxRateAmount { SstP = rate, Sst = taxes[i].Sst + amount };
            return;
        }

        taxes.Add(new TaxRateAmount { SstP = rate, Sst = amount });
    }

    /// <summary>
    /// Signed difference between the 5-sen rounded amount and the amount. Example: 12.98 gives
    /// 0.02, 12.42 gives 12.40 - 12.42 = -0.02.
    /// </summary>
    public static decimal GetRoundingAmount(decimal amountDue)
        => Money.Round2(RoundUp(amountDue) - amountDue);

    /// <summary>
    /// One kitchen line: product, modifiers, weight, memo, TA mark, and add-ons only.
    /// SST, discounts, and line totals are not included.
    /// </summary>
    public static string ItemKitchenFingerprint(PosOrderItem item)
    {
        // Add-on pairs of id and count are sorted ordinally, so add-on order does not change the
        // result.
        var addonPart = string.Join('|', (item.Addons ?? new List<PosOrderAddonItem>())
            .Select(a => $"{a.ItemId}:{a.Count}")
            .OrderBy(x => x, StringComparer.Ordinal));

        // Fields are joined with the 0x1F control character, and null text fields become empty
        // strings so the field positions stay fixed.
        return string.Join('\x1f',
            item.ItemId,
            item.Option ?? "",
            item.Selections ?? "",
            item.Flavors ?? "",
            item.Memo ?? "",
            TakeawayMark.IsMarked(item.Name) ? "TA" : "",
            addonPart);
    }

    private static void RebuildLineSst(
        decimal priceNet,
        decimal amountDis,
        int count,
        decimal sstRate,
        Action<decimal> setSst)
    {
        // Lines with no positive count carry no SST.
        if (count <= 0)
        {
            setSst(0m);
            return;
        }

        var taxable = priceNet * count - amountDis;
        setSst(Money.Round2(taxable * sstRate / 100m));
    }

    private static decimal GetSubtotalWithAddons(IList<PosOrderItem> items)
    {
        decimal subtotal = 0;
        foreach (var item in items)
        {
            subtotal += item.PriceNet * item.Count;
            if (item.Addons is not null)
            {
                foreach (var addon in item.Addons)
                    subtotal += addon.PriceNet * addon.Count;
            }
        }

        return Money.Round2(subtotal);
    }

    /// <summary>
    /// A type of "1" returns the value as a fixed amount; any other type is a percent of the scope
    /// subtotal. Example: subtotal 45.00 at 10 gives 4.50.
    /// </summary>
    private static decimal GetAmountDis(IList<PosOrderItem> items, decimal disValue, string disType)
    {
        var subtotal = GetSubtotal(items);
        if (disType == "1")
            return disValue;

        return Money.Round2(subtotal * disValue / 100m);
    }

    /// <summary>
    /// Same rule as GetAmountDis, but the percent applies to the amount passed in rather than a
    /// line subtotal.
    /// </summary>
    private static decimal GetAmountPoints(decimal amountDue, decimal disValue, string disType)
    {
        if (disType == "1")
            return disValue;
        return Money.Round2(amountDue * disValue / 100m);
    }
}
