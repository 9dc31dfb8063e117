using System.Collections.Generic;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public static class PosTableMerger
{
    /// <summary>Restore persisted order id / meta so UPDATE lines hit PK (order_id, [line]).</summary>
    public static void MergeOrderMetaFromPrev(PosOrder incoming, PosOrder prev)
    {
        if (prev.Id <= 0)
            return;
        if (incoming.Id == 0)
            incoming.Id = prev.Id;
        if (incoming.DailyId == 0 && prev.DailyId > 0)
            incoming.DailyId = prev.DailyId;
        if (string.IsNullOrWhiteSpace(incoming.Created) && !string.IsNullOrWhiteSpace(prev.Created))
            incoming.Created = prev.Created;
        if (incoming.LastOrderItemLine == 0 && prev.LastOrderItemLine > 0)
            incoming.LastOrderItemLine = prev.LastOrderItemLine;
    }

    /// <summary>
    /// When a client sends lines with Line=0 (e.g. KDS qty edit), reconstruct Line from the previous order
    /// by item key. Missing lines become new rows (Line=0) for INSERT.
    /// </summary>
    public static PosOrder RebuildLines(PosOrder prevOrder, PosOrder incoming)
    {
        var prevByLine = new Dictionary<int, PosOrderItem>();
        foreach (var prev in prevOrder?.Items ?? new List<PosOrderItem>())
        {
            if (prev.Line == 0)
                continue;
            if (!prevByLine.ContainsKey(prev.Line))
                prevByLine[prev.Line] = prev;
        }

        // Previous lines that no incoming line names are matched by item key, each one once.
        var sentLines = incoming.Items.Select(i => i.Line).ToHashSet();
        var prevByKey = prevByLine.Values.Where(p => !sentLines.Contains(p.Line))
            .GroupBy(OrderCalc.ItemKitchenFingerprint)
            .ToDictionary(g => g.Key, g => new Queue<PosOrderItem>(g));

        var rebuilt = new List<PosOrderItem>();
        foreach (var item in incoming.Items)
        {
            if (item.Line == 0 && prevByKey.TryGetValue(OrderCalc.ItemKitchenFingerprint(item), out var sameKey) && sameKey.Count > 0)
                item.Line = sameKey.Dequeue().Line;
            if (prevByLine.TryGetValue(item.Line, out var prev))
            {
                var oldQty = prev.Count;
                var keep = CloneItem(prev);
                keep.Count = oldQty;
                rebuilt.Add(keep);

                var added = item.Count - oldQty;
                if (added > 0)
                {
                    var row = CloneItem(item);
                    row.Count = added;
                    row.Line = 0;
                    row.PrintCount = 0;
                    row.Ordered = false;
                    rebuilt.Add(row);
                }
                continue;
            }

            rebuilt.Add(CloneItem(item));
        }

        incoming.Items = rebuilt;
        return incoming;
    }

    private static PosOrderItem CloneItem(PosOrderItem item)
    {
        var list = OrderJson.DeserializeItems(OrderJson.SerializeItems(new List<PosOrderItem> { item }));
        return list.Count > 0 ? list[0] : new PosOrderItem();
    }
}
