/*
 * Static helpers that change orders and tables in place: discounts, moving and splitting items,
 * joining tables into a group, and group payment totals. A join sets GroupId on both tables and
 * both orders to the target table's Id. UpdateAmountDueGroup sums AmountDue across a group and
 * PayAmountDue prefers that sum. CreateGroupOrder merges sibling orders into one recalculated
 * order. ReAlignLines renumbers lines after items move.
 */
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public static class TableOps
{
    public static void AddDiscount(PosOrder order, string name, decimal disValue, string disType, string extra = "")
    {
        // Discounts are keyed by Name. A zero value removes an existing entry and never adds one;
        // a nonzero value updates or appends. The order-level DisType and DisValue always follow
        // this call, so a removal leaves DisValue empty.
        int index = order.DiscountData.FindIndex(x => x.Name == name);
        if (index >= 0)
        {
            if (disValue == 0)
            {
                order.DiscountData.RemoveAt(index);
            }
            else
            {
                order.DiscountData[index].DisValue = disValue;
                order.DiscountData[index].DisType = disType;
                order.DiscountData[index].Extra = extra;
            }
        }
        else if (disValue != 0)
        {
            order.DiscountData.Add(new PosDiscount
            {
                Name = name,
                DisValue = disValue,
                DisType = disType,
                Extra = extra
            });
        }
        order.DisType = disType;
        order.DisValue = disValue == 0 ? "" : disValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        order.Updated = true;
    }

    public static void ChangeDisType(PosOrder order, string disType)
    {
        // The "Reduced" entry is removed first, so AddDiscount appends a fresh one with the new
        // type. Example: DisValue "10" and type "2" give a Reduced entry of 10, type "2". If
        // DisValue is empty, unparsable or zero, only the type changes.
        var existing = order.DiscountData.FindIndex(x => x.Name == "Reduced");
        if (existing >= 0)
        {
            order.DiscountData.RemoveAt(existing);
        }

        order.DisType = disType;
        order.Updated = true;
        if (!decimal.TryParse(order.DisValue, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value == 0)
        {
            return;
        }
        AddDiscount(order, "Reduced", value, disType);
    }

    public static void ResetDiscount(PosOrder order)
    {
        order.AmountDis = 0;
        order.DisValue = "";
        order.DisType = "0";
        // DiscountData is given a new list rather than cleared, so other references to the old
        // list keep their entries. Item Addons may be null.
        order.DiscountData = [];
        foreach (var item in order.Items)
        {
            item.AmountDis = 0;
            item.SharedDiscount = 0;
            if (item.Addons != null)
            {
                foreach (var addon in item.Addons)
                {
                    addon.AmountDis = 0;
                }
            }
        }
    }

    public static PosOrder CopyOrderForMove(PosOrder from, PosTable toTable)
    {
        var order = OrderJson.CloneOrder(from);
        // The copy has Id and DailyId zeroed and is bound to the target table. It takes the
        // table's DisplayName, or its Name when DisplayName is blank.
        order.Id = 0;
        order.DailyId = 0;
        order.Takeout = false;
        order.RefId = toTable.Id;
        order.RefName = string.IsNullOrWhiteSpace(toTable.DisplayName) ? toTable.Name : toTable.DisplayName;
        order.Updated = true;
        return order;
    }

    public static void CopyTableMeta(PosTable from, PosTable to)
    {
        // OrderId is cleared, not copied; each other listed field comes from the source table.
        to.OrderId = 0;
        to.Status = from.Status;
        to.GroupId = from.GroupId;
        to.GuestCount = from.GuestCount;
        to.AdultCount = from.AdultCount;
        to.ChildCount = from.ChildCount;
        to.PartySize = from.PartySize;
    }

    public static void ApplyJoin(PosTable from, PosOrder fromOrder, PosTable to, PosOrder toOrder)
    {
        // Both tables and both orders take the target table's Id as GroupId, and both orders lose
        // all discounts.
        from.GroupId = to.Id;
        fromOrder.GroupId = to.Id;
        to.GroupId = to.Id;
        toOrder.GroupId = to.Id;
        ResetDiscount(fromOrder);
        ResetDiscount(toOrder);
    }

    public static void ReleaseJoin(PosTable table, PosOrder order)
    {
        table.GroupId = 0;
        order.GroupId = 0;
        // With AmountDueGroup cleared, PayAmountDue falls back to the order's own AmountDue.
        order.AmountDueGroup = 0;
        ResetDiscount(order);
    }

    public static void SeparateItems(PosOrder from, PosOrder to, IReadOnlyList<PosOrderItem> moved, bool copyOpenMeta = true, bool realign = true)
    {
        foreach (var change in moved)
        {
            if (change.Count <= 0) continue;
            // Items match on ItemId and Line as numbered before this call, which is why
            // ReAlignLines runs only after every move. Counts are clamped: asking for 5 from a
            // line of 3 moves 3 and removes the source line. Zero or negative requests and
            // unmatched lines are skipped.
            var item = from.Items.FirstOrDefault(x => x.ItemId == change.ItemId && x.Line == change.Line);
            if (item == null || item.Count <= 0) continue;
            int count = Math.Min(change.Count, item.Count);
            var clone = OrderJson.CloneItem(item);
            clone.Count = count;
            to.Items.Add(clone);
            item.Count -= count;
            if (item.Count <= 0)
            {
                from.Items.Remove(item);
            }
        }

        if (copyOpenMeta)
        {
            to.HasServiceCharge = from.HasServiceCharge;
            to.Created = from.Created;
        }

        to.Updated = true;
        from.Updated = true;
        // With realign off, cloned lines keep their old Line numbers, which can equal Line numbers
        // already in the target.
        if (realign)
        {
            ReAlignLines(to);
            ReAlignLines(from);
        }
    }

    public static void CopyPercentDiscounts(PosOrder from, PosOrder to)
    {
        foreach (var dis in from.DiscountData)
        {
            // Entries with DisType "1" or a value of 0 or less are skipped. Copies start with
            // zeroed amounts. The target's order-level type and value then follow its last entry
            // whose type is not "1".
            if (dis.DisType == "1" || dis.DisValue <= 0)
            {
                continue;
            }
            var copy = CloneDiscount(dis);
            copy.AmountDis = 0;
            copy.AmountPoints = 0;
            to.DiscountData.Add(copy);
        }
        var last = to.DiscountData.LastOrDefault(d => d.DisType != "1");
        if (last == null)
        {
            return;
        }
        to.DisType = last.DisType;
        to.DisValue = last.DisValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static List<PosDiscount> NormalizeDiscountData(IEnumerable<PosDiscount> discounts)
    {
        var normalized = new List<PosDiscount>();
        foreach (var dis in discounts)
        {
            // Every DisType "1" entry is kept. Other entries are kept only the first time a given
            // Name, type and value appear.
            if (dis.DisType == "1")
            {
                normalized.Add(CloneDiscount(dis));
            }
            else if (!normalized.Any(d => d.Name == dis.Name && d.DisType == dis.DisType && d.DisValue == dis.DisValue))
            {
                normalized.Add(CloneDiscount(dis));
            }
        }
        return normalized;
    }

    public static PosOrder CreateGroupOrder(PosOrder order, IEnumerable<PosOrder> siblings, decimal sscRate)
    {
        var result = OrderJson.CloneOrder(order);
        // An ungrouped order comes back as a plain clone. Siblings sharing the result's RefId, the
        // order itself among them if passed, are skipped. The others add cloned items and
        // discounts, and totals are then recalculated on the merged order, which leaves with
        // GroupId and AmountDueGroup cleared.
        if (order.GroupId == 0)
        {
            return result;
        }
        foreach (var sibling in siblings)
        {
            if (sibling.RefId == result.RefId)
            {
                continue;
            }
            result.DiscountData.AddRange(sibling.DiscountData.Select(CloneDiscount));
            foreach (var item in sibling.Items)
            {
                result.Items.Add(OrderJson.CloneItem(item));
            }
        }
        result.DiscountData = NormalizeDiscountData(result.DiscountData);
        OrderCalc.CalcItemTotals(result.Items, result.DiscountData, result.AmountDue, result.HasServiceCharge == 1, sscRate);
        var totals = OrderCalc.CalcOrderTotals(result.Items, result.HasServiceCharge == 1, sscRate);
        result.AmountDue = totals.AmountDue;
        result.AmountTax = totals.Sst;
        result.AmountServiceCharge = totals.Ssc;
        result.AmountDis = totals.Discount;
        result.AmountSubtotal = totals.Subtotal;
        result.GroupId = 0;
        result.AmountDueGroup = 0;
        return result;
    }

    public static void UpdateAmountDueGroup(int groupId, IEnumerable<PosOrder> orders)
    {
        if (groupId == 0)
        {
            return;
        }
        var same = orders.Where(o => o.GroupId == groupId).ToList();
        // Example: orders in group 4 with AmountDue 30 and 20 both get AmountDueGroup 50. A
        // groupId of 0 changes nothing.
        decimal total = same.Sum(o => o.AmountDue);
        foreach (var order in same)
        {
            order.AmountDueGroup = total;
        }
    }

    public static decimal PayAmountDue(PosOrder order)
    {
        return order.GroupId > 0 && order.AmountDueGroup > 0 ? order.AmountDueGroup : order.AmountDue;
    }

    private static PosDiscount CloneDiscount(PosDiscount dis)
    {
        return new PosDiscount
        {
            Name = dis.Name,
            DisValue = dis.DisValue,
            DisType = dis.DisType,
            AmountDis = dis.AmountDis,
            AmountPoints = dis.AmountPoints,
            Extra = dis.Extra
        };
    }

    public static void ReAlignLines(PosOrder order)
    {
        // Lines are numbered from 1 in list order. LastOrderItemLine ends as the item count, or 0
        // when there are no items.
        int line = 0;
        foreach (var item in order.Items)
        {
            line++;
            item.Line = line;
        }
        order.LastOrderItemLine = line;
    }
}
