/*
 * Builds kitchen-print rows from order items: merging identical rows, diffing the current order
 * against the last sent one, and making a print copy of a cancelled order. MergeOrderItems and
 * GetChangedOrderItems both work on deep copies, so callers' lists are never mutated.
 * GetChangedOrderItems pairs rows first by Line and then by kitchen fingerprint, and calls
 * GetChangedPrivateAddonItems for each pair. The output holds positive counts for added quantities
 * and negative counts for removed ones.
 */
namespace PellaVex.Services;

using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

/// <summary>
/// POS 明细数据处理：主菜+加料扁平化行、合并、Diff、取消单打印克隆。
/// </summary>
public static class OrderItemPrint
{
    /// <summary>ERP: isSameItem + getItemKey — 以厨房指纹、名称、单价、加减号区分。</summary>
    private static string ItemPrintMergeKey(PosOrderItem item)
    {
        string[] parts =
        [
            OrderCalc.ItemKitchenFingerprint(item),
            item.Name ?? "",
            item.PriceNet.ToString(CultureInfo.InvariantCulture),
            item.Count < 0 ? "-" : "+",
        ];
        // The U+001F separator keeps part boundaries distinct, so name "AB" with price "1" and
        // name "A" with price "B1" give different keys.
        return string.Join(Sep, parts);
    }

    private const char Sep = '\u001f';

    /// <summary>
    /// Returns one row per key in first-seen order. The first row of a key is cloned, and later
    /// rows are added into that clone. For example, counts 2 and 1 at net price 12.5 give one row
    /// with count 3, and the discount and tax amounts are summed and rounded to two decimals.
    /// </summary>
    public static List<PosOrderItem> MergeOrderItems(IEnumerable<PosOrderItem> items)
    {
        var result = new List<PosOrderItem>();
        var index = new Dictionary<string, PosOrderItem>();
        foreach (var item in items)
        {
            var key = ItemPrintMergeKey(item);
            if (index.TryGetValue(key, out var existing))
            {
                existing.Count += item.Count;
                existing.AmountDis = Money.Round2(existing.AmountDis + item.AmountDis);
                existing.SharedDiscount = Money.Round2(existing.SharedDiscount + item.SharedDiscount);
                existing.SstAmount = Money.Round2(existing.SstAmount + item.SstAmount);
                if (item.Addons != null && item.Addons.Count > 0)
                {
                    existing.Addons ??= [];
                    foreach (var addon in item.Addons)
                    {
                        // Add-ons merge by ItemId. An add-on not yet on the merged row is appended
                        // as a copy, so the input add-on is left untouched.
                        var found = existing.Addons.Find(a => a.ItemId == addon.ItemId);
                        if (found != null)
                        {
                            found.Count += addon.Count;
                            found.AmountDis = Money.Round2(found.AmountDis + addon.AmountDis);
                            found.SstAmount = Money.Round2(found.SstAmount + addon.SstAmount);
                        }
                        else
                            existing.Addons.Add(CloneAddon(addon));
                    }
                }
                continue;
            }

            var copy = CloneItem(item);
            index[key] = copy;
            result.Add(copy);
        }

        return result;
    }

    /// <summary>将已下单主菜上的私有加料 diff 转为可打印行（ERP getChangedPrivateAddonItemsList）。</summary>
    public static PosOrderItem ConvertPrivateAddonToOrderItem(PosOrderAddonItem addon, int count, int parentLine = 0)
    {
        return new PosOrderItem
        {
            ItemId = addon.ItemId,
            Name = addon.Name,
            Price = addon.Price,
            AmountDue = addon.AmountDue,
            Count = count,
            PrintCount = 0,
            Addons = [],
            Line = parentLine,
            PriceNet = addon.PriceNet,
            SstAmount = addon.SstAmount,
            DisType = addon.DisType,
            DisValue = addon.DisValue,
        };
    }

    /// <summary>ERP getChangedMoreItemsList：当前单 vs 上次已下单 diff。</summary>
    public static List<PosOrderItem> GetChangedOrderItems(
        IReadOnlyList<PosOrderItem> current,
        IReadOnlyList<PosOrderItem> previous)
    {
        var changed = new List<PosOrderItem>();
        var matchedPrev = new HashSet<int>();
        var matchedCurr = new HashSet<int>();

        // A previous row is taken by equal Line first. Failing that, it is taken by equal
        // fingerprint, but only if its Line is absent from the current order. A row whose Line
        // still exists will be paired by line instead, so it is never claimed by fingerprint.
        int FindMatchIndex(IReadOnlyList<PosOrderItem> others, PosOrderItem needle, HashSet<int> used)
        {
            var idx = IndexOf(others, i => !used.Contains(i) && others[i].Line == needle.Line);
            if (idx >= 0) return idx;
            var fp = OrderCalc.ItemKitchenFingerprint(needle);
            return IndexOf(others, i =>
                !used.Contains(i) &&
                OrderCalc.ItemKitchenFingerprint(others[i]) == fp &&
                !HasLine(current, others[i].Line));
        }

        for (var i = 0; i < current.Count; i++)
        {
            var item = current[i];
            var j = FindMatchIndex(previous, item, matchedPrev);
            if (j < 0)
            {
                // A current row with no previous partner is a new dish and is printed in full.
                changed.Add(CloneItem(item));
                continue;
            }

            matchedPrev.Add(j);
            matchedCurr.Add(i);
            var prev = previous[j];

            if (item.Count != prev.Count)
            {
                // The diff row is built from the previous row but takes the current Line. For
                // example, previous count 1 and current count 3 give a +2 row.
                var diff = CloneItem(prev);
                diff.Line = item.Line;
                diff.Count = item.Count - prev.Count;
                changed.Add(diff);
            }

            changed.AddRange(GetChangedPrivateAddonItems(item, prev));
        }

        for (var i = 0; i < previous.Count; i++)
        {
            if (matchedPrev.Contains(i)) continue;
            var prevItem = previous[i];

            // A previous row still counts as present if an unmatched current row shares its Line
            // or its fingerprint. In that case nothing is printed for it.
            var currentIndex = IndexOf(current, j => current[j].Line == prevItem.Line && !matchedCurr.Contains(j));
            if (currentIndex < 0)
            {
                var fp = OrderCalc.ItemKitchenFingerprint(prevItem);
                currentIndex = IndexOf(current, j =>
                    !matchedCurr.Contains(j) &&
                    OrderCalc.ItemKitchenFingerprint(current[j]) == fp &&
                    !HasLine(previous, current[j].Line));
            }

            if (currentIndex >= 0) continue;
            {
                // A vanished dish prints at the negated count. Each of its positive-count add-ons
                // also becomes its own negative row at the old Line; for example, a dish of 2 with
                // one add-on gives rows -1 and -2.
                var diff = CloneItem(prevItem);
                diff.Count = -diff.Count;
                if (diff.Addons != null)
                {
                    foreach (var ad in diff.Addons)
                    {
                        if (ad.Count <= 0) continue;
                        ad.Count = -ad.Count;
                        changed.Add(ConvertPrivateAddonToOrderItem(ad, ad.Count, prevItem.Line));
                    }
                }

                changed.Add(diff);
            }
        }

        return changed;
    }

    /// <summary>ERP getChangedPrivateAddonItemsList：主菜已下单，仅私有加料数量变化。</summary>
    public static List<PosOrderItem> GetChangedPrivateAddonItems(PosOrderItem current, PosOrderItem previous)
    {
        var changed = new List<PosOrderItem>();
        var parentLine = current.Line;
        var curAddons = current.Addons ?? [];
        var prevAddons = previous.Addons ?? [];

        foreach (var cur in curAddons)
        {
            var j = prevAddons.FindIndex(x => x.ItemId == cur.ItemId);
            if (j >= 0)
            {
                var qtyDiff = cur.Count - prevAddons[j].Count;
                if (qtyDiff != 0)
                    changed.Add(ConvertPrivateAddonToOrderItem(prevAddons[j], qtyDiff, parentLine));
            }
            else
                changed.Add(ConvertPrivateAddonToOrderItem(cur, cur.Count, parentLine));
        }

        foreach (var prev in prevAddons)
        {
            if (curAddons.All(x => x.ItemId != prev.ItemId))
                changed.Add(ConvertPrivateAddonToOrderItem(prev, -prev.Count, parentLine));
        }

        return changed;
    }

    /// <summary>取消打印单：行项统一深拷贝 + 清空加料（官方 displayRefundItem）。</summary>
    public static PosOrder GetCancelOrderForPrint(PosOrder cancelOrder)
    {
        var display = OrderJson.CloneOrder(cancelOrder);
        foreach (var item in display.Items)
            item.Addons = [];
        return display;
    }

    /// <summary>
    /// Deep-copies by a JSON round trip of a one-item list, so only the members the serializer
    /// writes are carried over.
    /// </summary>
    public static PosOrderItem CloneItem(PosOrderItem item)
    {
        var json = OrderJson.SerializeItems([item]);
        return OrderJson.DeserializeItems(json)[0];
    }

    /// <summary>
    /// Copies field by field. Any add-on member not listed here keeps its default value.
    /// </summary>
    public static PosOrderAddonItem CloneAddon(PosOrderAddonItem addon) => new()
    {
        ItemId = addon.ItemId,
        Name = addon.Name,
        Price = addon.Price,
        Count = addon.Count,
        Sst = addon.Sst,
        PriceNet = addon.PriceNet,
        SstAmount = addon.SstAmount,
        AmountDis = addon.AmountDis,
        AmountDue = addon.AmountDue,
        DisType = addon.DisType,
        DisValue = addon.DisValue,
    };

    /// <summary>
    /// A line of zero or below never counts as present, so rows without an assigned line are never
    /// treated as still in the list.
    /// </summary>
    private static bool HasLine(IReadOnlyList<PosOrderItem> items, int line)
        => line > 0 && items.Any(x => x.Line == line);

    /// <summary>
    /// The predicate receives the index rather than the element, so it can check the used-index
    /// sets alongside the list.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> list, Func<int, bool> pred)
    {
        for (var i = 0; i < list.Count; i++)
            if (pred(i)) return i;
        return -1;
    }
}
