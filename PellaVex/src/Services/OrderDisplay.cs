/*
 * Orders cart and receipt lines so takeaway lines come last: MergeItemsForDisplay merges through
 * OrderItemPrint.MergeOrderItems, then WithTakeawayLast splits on TakeawayMark by item name and
 * appends the takeaway group, keeping the relative order within each group.
 */
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>Cart/receipt ordering: normal lines first, takeaway last.</summary>
public static class OrderDisplay
{
    public static List<PosOrderItem> MergeItemsForDisplay(IEnumerable<PosOrderItem> items)
        => WithTakeawayLast(OrderItemPrint.MergeOrderItems(items));

    public static List<PosOrderItem> WithTakeawayLast(IEnumerable<PosOrderItem> items)
    {
        var normal = new List<PosOrderItem>();
        var takeaway = new List<PosOrderItem>();
        foreach (var item in items)
        {
            if (TakeawayMark.IsMarked(item.Name))
                takeaway.Add(item);
            else
                normal.Add(item);
        }

        normal.AddRange(takeaway);
        return normal;
    }
}
