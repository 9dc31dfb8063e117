/*
 * Builds and edits in-memory POS orders. It creates an empty order for a table, turns menu entries
 * into priced lines and addons with tax applied, merges added items into matching unsent lines,
 * changes quantities, numbers new lines and recomputes totals through OrderCalc. A line counts as
 * new while its Line is 0. SetOrderItemLine then numbers it, continuing from LastOrderItemLine, so
 * AddItems merging and GetNewOrderCount only ever touch lines not yet numbered. Recalc first
 * decides whether a service charge applies for the tab and branch, then lets OrderCalc recompute
 * item and order totals and copies them onto the order.
 */
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// 本机订单逻辑（新建 / 加菜 / 改数量 / 金额计算）。
/// </summary>
public sealed class OrderService
{
    public PosOrder CreateOrder(int tableId, string refName)
    {
        // Id 0 marks an order with no saved id; PaymentService.CompleteAsync rejects such orders.
        // Created is the local time as text, and both lists start empty.
        return new PosOrder
        {
            Id = 0,
            RefId = tableId,
            RefName = refName,
            Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            DisType = "0",
            DiscountData = [],
            Items = []
        };
    }

    public PosOrderItem CreateOrderItem(MenuItem menu, Branch branch, int count, bool takeout)
    {
        // The price is converted from the menu's value to decimal; the tax rate comes from
        // ResolveItemSst, which takes the branch's Sst switch into account.
        decimal price = (decimal)menu.ResolvedPrice;
        decimal sst = ResolveItemSst(menu, branch);

        PosOrderItem item = new()
        {
            ItemId = menu.ResolvedId,
            Name = menu.ResolvedName,
            Price = price,
            Desc = menu.Description ?? "",
            Count = count > 0 ? count : 1,
            Takeout = takeout,
            Individual = menu.Individual,
            Sst = sst,
            DisType = "1",
            DisValue = "",
            Addons = []
        };

        // The flag passed to ApplyTax is true only when the branch's SstWithPrice equals 1.
        OrderCalc.ApplyTax(item, branch.SstWithPrice == 1);
        return item;
    }

    public PosOrderAddonItem CreateAddonItem(MenuItem menu, Branch branch, int count)
    {
        PosOrderAddonItem addon = new()
        {
            ItemId = menu.ResolvedId,
            Name = menu.ResolvedName,
            Price = (decimal)menu.ResolvedPrice,
            Count = count,
            Sst = ResolveItemSst(menu, branch),
            DisType = "1",
            DisValue = ""
        };
        OrderCalc.ApplyTax(addon, branch.SstWithPrice == 1);
        return addon;
    }

    /// <summary>合并进已下单菜品（Line==0 且同指纹）或追加新行。</summary>
    public void AddItems(PosOrder order, IEnumerable<PosOrderItem> incoming)
    {
        foreach (PosOrderItem src in incoming)
        {
            src.Line = 0;
            // Items with Individual == 1 always get their own row and are never merged into or
            // merged with others.
            if (src.Individual == 1)
            {
                order.Items.Add(src);
                continue;
            }

            string fp = OrderCalc.ItemKitchenFingerprint(src);
            // Takes the first unsent, non-individual row with the same kitchen fingerprint.
            // Example: existing Count 2 plus incoming Count 1 gives 3, and the incoming addons are
            // folded in by ItemId.
            PosOrderItem? existing = order.Items.FirstOrDefault(x =>
                x.Line == 0 && x.Individual != 1 && OrderCalc.ItemKitchenFingerprint(x) == fp);
            if (existing != null)
            {
                existing.Count += src.Count;
                MergeAddons(existing, src);
            }
            else
            {
                order.Items.Add(src);
            }
        }
    }

    public void ChangeQty(PosOrder order, int line, int delta)
    {
        PosOrderItem? item = order.Items.FirstOrDefault(x => x.Line == line);
        if (item == null)
        {
            // An unknown line number leaves the order unchanged.
            return;
        }
        ChangeQty(order, item, delta);
    }

    /// <summary>按对象改数量（避免 Line==0 时 FirstOrDefault 误命中其它新行）。</summary>
    public void ChangeQty(PosOrder order, PosOrderItem item, int delta)
    {
        if (!order.Items.Contains(item))
        {
            return;
        }
        // Delta may be negative; Count 1 with delta -1 reaches 0 and the row is removed, as does
        // any result below zero.
        item.Count += delta;
        if (item.Count <= 0)
        {
            order.Items.Remove(item);
        }
    }

    /// <summary>把 Line==0 的新行编号。</summary>
    public static int SetOrderItemLine(PosOrder order)
    {
        // Numbering continues from the last used number. Example: LastOrderItemLine 5 with two new
        // rows gives them 6 and 7, stores 7 and returns 7; with no new rows the old value is
        // returned.
        int max = order.LastOrderItemLine;
        foreach (PosOrderItem item in order.Items)
        {
            if (item.Line == 0)
            {
                max++;
                item.Line = max;
            }
        }
        order.LastOrderItemLine = max;
        return max;
    }

    public static int GetNewOrderCount(PosOrder order)
    {
        return order.Items.Count(x => x.Line == 0);
    }

    public void Recalc(PosOrder order, Branch branch, SystemOption options, int tab, IReadOnlyList<MenuItem> menus)
    {
        // The flag is stored before the totals are computed because both OrderCalc calls read it.
        order.HasServiceCharge = HasServiceCharge(order, branch, options, tab, menus) ? 1 : 0;

        decimal scRate = (decimal)branch.ServiceCharge;
        // Item totals receive the order's AmountDue from before this recalculation, since
        // AmountDue is only overwritten after both calls.
        OrderCalc.CalcItemTotals(
            order.Items,
            order.DiscountData,
            order.AmountDue,
            order.HasServiceCharge == 1,
            scRate);

        OrderTotals totals = OrderCalc.CalcOrderTotals(
            order.Items,
            order.HasServiceCharge == 1,
            scRate);

        order.AmountDue = totals.AmountDue;
        order.AmountDis = totals.Discount;
        order.AmountSubtotal = totals.Subtotal;
        order.AmountTax = totals.Sst;
        order.AmountServiceCharge = totals.Ssc;
    }

    /// <summary>
    /// 开台未点单的预新增单不得携带 SSC；若旧本机单带着 hasServiceCharge=1，按预订单重算并清除。
    /// </summary>
    public bool ClearStalePreOrderServiceCharge(
        PosOrder order,
        Branch branch,
        SystemOption options,
        IReadOnlyList<MenuItem> menus)
    {
        // A null order or one without a service charge is left alone and reports false. Otherwise
        // the order is recalculated as PreOrder, for which HasServiceCharge returns false, so the
        // flag and the charge are cleared and true is returned.
        if (order == null || order.HasServiceCharge != 1)
        {
            return false;
        }

        Recalc(order, branch, options, EnumTab.PreOrder, menus);
        return true;
    }

    public static bool HasServiceCharge(
        PosOrder order,
        Branch branch,
        SystemOption options,
        int tab,
        IReadOnlyList<MenuItem> menus)
    {
        // For the Table tab the charge applies unless branch Sn 27 or 82 has one of the listed
        // item ids, or, for 82, an item whose menu entry is in category 878.
        if (tab == EnumTab.Table)
        {
            if (branch.Sn == 27)
            {
                foreach (PosOrderItem orderItem in order.Items)
                {
                    if (orderItem.ItemId is 8253 or 10108 or 17516)
                    {
                        return false;
                    }
                }
            }
            else if (branch.Sn == 82)
            {
                foreach (PosOrderItem orderItem in order.Items)
                {
                    // Menu entries are matched by ResolvedId; items with no menu entry are only
                    // checked against the listed ids.
                    MenuItem? mi = menus.FirstOrDefault(m => m.ResolvedId == orderItem.ItemId);
                    if (mi != null && mi.CategoryId == 878)
                    {
                        return false;
                    }
                    if (orderItem.ItemId is 8253 or 10108 or 17516)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        if (tab == EnumTab.PreOrder)
        {
            return false;
        }

        // Takeout and Delivery follow options.TakeoutWithServiceCharge, except branches Sn 38 and
        // 52 never charge when any item's menu category is 233 or 359; every other tab gets no
        // charge.
        bool takeout = tab is EnumTab.Takeout or EnumTab.Delivery;
        if (takeout)
        {
            if (branch.Sn is 38 or 52)
            {
                foreach (PosOrderItem orderItem in order.Items)
                {
                    MenuItem? menu = menus.FirstOrDefault(m => m.ResolvedId == orderItem.ItemId);
                    if (menu != null && menu.CategoryId is 233 or 359)
                    {
                        return false;
                    }
                }
            }
            return options.TakeoutWithServiceCharge;
        }

        return false;
    }

    public static bool IsSimpleMenu(MenuItem menu, bool menuWithAddon, bool categoryNeedsAddons)
    {
        // A menu counts as simple only if Options, Selections, Flavors and Addons are all empty or
        // whitespace, and not both addon flags are set.
        if (!string.IsNullOrWhiteSpace(menu.Options))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(menu.Selections))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(menu.Flavors))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(menu.Addons))
        {
            return false;
        }
        if (menuWithAddon && categoryNeedsAddons)
        {
            return false;
        }
        return true;
    }

    public static bool CategoryNeedsAddons(Category? category)
    {
        // A null category gives false; Attr is compared ignoring case.
        return category != null && string.Equals(category.Attr, "needsAddons", StringComparison.OrdinalIgnoreCase);
    }

    public static bool CategoryIsAddon(Category? category)
    {
        return category != null && string.Equals(category.Attr, "addon", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 品项摘要（Option / 套餐 Selections / Flavors / Addons / Memo）：
    /// selections 与 flavors 取 count&gt;0；Addons 取 Count&gt;0。
    /// </summary>
    public static string BuildLineSummary(PosOrderItem item)
    {
        // Selections and Flavors are "name,count" pairs joined by ';'. Example: Option "Large",
        // Selections "Rice,2;Egg,0", addon Cheese with Count 1 and Memo "no ice" gives "Large ·
        // Rice×2 · Cheese×1 · no ice". With nothing set the result is an empty string.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Option))
        {
            parts.Add(item.Option!);
        }
        if (!string.IsNullOrWhiteSpace(item.Selections))
        {
            foreach (string pair in item.Selections.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] segment = pair.Split(',');
                // Pairs with fewer than two parts, a non-numeric count or a count of 0 or less are
                // skipped; any parts after the second are ignored.
                if (segment.Length >= 2 && int.TryParse(segment[1], out int cnt) && cnt > 0)
                {
                    parts.Add($"{segment[0]}×{cnt}");
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(item.Flavors))
        {
            foreach (string pair in item.Flavors.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] segment = pair.Split(',');
                if (segment.Length >= 2 && int.TryParse(segment[1], out int cnt) && cnt > 0)
                {
                    // Flavors contribute only their name, without the count.
                    parts.Add(segment[0]);
                }
            }
        }
        if (item.Addons != null)
        {
            foreach (PosOrderAddonItem a in item.Addons.Where(a => a.Count > 0))
            {
                parts.Add($"{a.Name}×{a.Count}");
            }
        }
        if (!string.IsNullOrWhiteSpace(item.Memo))
        {
            parts.Add(item.Memo!);
        }
        return string.Join(" · ", parts);
    }

    private static void MergeAddons(PosOrderItem existing, PosOrderItem incoming)
    {
        // Incoming addons are matched to existing ones by ItemId: a match adds its Count, and an
        // unmatched addon object is appended to the existing list.
        if (incoming.Addons == null || incoming.Addons.Count == 0)
        {
            return;
        }
        existing.Addons ??= [];
        foreach (PosOrderAddonItem addon in incoming.Addons)
        {
            PosOrderAddonItem? dup = existing.Addons.FirstOrDefault(a => a.ItemId == addon.ItemId);
            if (dup != null)
            {
                dup.Count += addon.Count;
            }
            else
            {
                existing.Addons.Add(addon);
            }
        }
    }

    private static decimal ResolveItemSst(MenuItem menu, Branch branch)
    {
        // A branch Sst of 0 means no tax for any item. Otherwise a positive menu rate wins over
        // the branch rate: with branch 6, menu 0 gives 6 and menu 8 gives 8.
        if (branch.Sst == 0)
        {
            return 0;
        }
        return menu.Sst > 0 ? (decimal)menu.Sst : (decimal)branch.Sst;
    }
}
