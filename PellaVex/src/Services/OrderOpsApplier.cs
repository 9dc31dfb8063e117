/*
 * Applies a batch of line-level edits (add, removeLine, setQty) to an open order and collects the
 * rows to print in the kitchen. Added quantities go to AddPrintItems as positive counts, and
 * removed ones to CancelPrintItems as negative counts. Ops run in order, each one seeing the
 * effects of those before it. The first failing op stops the batch, and Apply then restores the
 * order's items and empties both print lists, so a batch applies completely or not at all.
 */
namespace PellaVex.Services;

using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

/// <summary>
/// 行级订单变更（Ajax 风格）：对已打开的 PosOrder 应用 add / removeLine / setQty，
/// 并生成用于厨房打印的 delta 行（正数=加菜，负数=退菜）。
/// </summary>
public sealed class ApplyOrderOpsRequest
{
    public int TableId { get; set; }
    public int ClientSeq { get; set; }
    /// <summary>
    /// Ops stay raw JSON elements because each op kind reads its own set of fields.
    /// </summary>
    public List<JsonElement> Ops { get; set; } = [];
}

public sealed class OrderOpsApplyResult
{
    public List<PosOrderItem> AddPrintItems { get; } = [];
    public List<PosOrderItem> CancelPrintItems { get; } = [];
    /// <summary>
    /// A null Error means every op applied. Any other value means the order was rolled back and
    /// both print lists are empty.
    /// </summary>
    public string? Error { get; set; }
}

public static class OrderOpsApplier
{
    /// <summary>
    /// Returns null for blank input. Malformed JSON makes the deserializer throw rather than return
    /// null.
    /// </summary>
    public static ApplyOrderOpsRequest? ParseRequest(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        return JsonSerializer.Deserialize<ApplyOrderOpsRequest>(json, OrderJson.Options);
    }

    public static OrderOpsApplyResult Apply(
        PosOrder order,
        IReadOnlyList<JsonElement> ops,
        Func<int, MenuItem?> findMenu,
        Func<MenuItem, PosOrderItem> createItem)
    {
        // The snapshot holds clones, so in-place edits such as setQty changing a row's Count
        // cannot reach the rows kept for rollback.
        var snapshot = order.Items
            .Select(OrderJson.CloneItem)
            .ToList();

        var result = ApplyCore(order, ops, findMenu, createItem);
        if (result.Error != null)
        {
            order.Items.Clear();
            order.Items.AddRange(snapshot);
            result.AddPrintItems.Clear();
            result.CancelPrintItems.Clear();
        }

        return result;
    }

    private static OrderOpsApplyResult ApplyCore(
        PosOrder order,
        IReadOnlyList<JsonElement> ops,
        Func<int, MenuItem?> findMenu,
        Func<MenuItem, PosOrderItem> createItem)
    {
        var result = new OrderOpsApplyResult();
        // An empty batch counts as an error rather than a no-op.
        if (ops.Count == 0)
        {
            result.Error = "ops empty";
            return result;
        }

        // An op whose kind is none of the three known ones is skipped without setting an error.
        foreach (var op in ops)
        {
            var kind = ReadString(op, "op");
            if (kind == "add")
            {
                if (!op.TryGetProperty("item", out var spec))
                {
                    result.Error = "add missing item";
                    return result;
                }

                var itemId = ReadInt(spec, "itemId");
                var menu = findMenu(itemId);
                if (menu == null)
                {
                    result.Error = $"menu not found itemId={itemId}";
                    return result;
                }

                // Starts from the row the factory builds, then overwrites it with the spec. Fields
                // missing from the spec fall back to menu values, to the factory's own values
                // (priceNet, sstAmount), or to zero.
                var item = createItem(menu);
                item.ItemId = itemId;
                item.Name = ReadString(spec, "name");
                if (string.IsNullOrWhiteSpace(item.Name)) item.Name = menu.ResolvedName;
                item.Price = ReadDecimal(spec, "price", (decimal)menu.ResolvedPrice);
                item.PriceNet = ReadDecimal(spec, "priceNet", item.PriceNet);
                item.SstAmount = ReadDecimal(spec, "sstAmount", item.SstAmount);
                item.Sst = ReadDecimal(spec, "sst", (decimal)menu.Sst);
                // A missing, zero, or negative count becomes 1.
                item.Count = Math.Max(1, ReadInt(spec, "count"));
                item.Option = ReadString(spec, "option");
                item.Selections = ReadString(spec, "selections");
                item.Flavors = ReadString(spec, "flavors");
                item.Memo = ReadString(spec, "memo");
                item.Desc = ReadString(spec, "desc");
                if (string.IsNullOrWhiteSpace(item.Desc)) item.Desc = menu.Description ?? "";
                item.Individual = spec.TryGetProperty("individual", out var ind)
                    ? ReadInt(spec, "individual")
                    : menu.Individual;
                item.AmountDis = ReadDecimal(spec, "amountDis", 0m);
                item.AmountDue = ReadDecimal(spec, "amountDue", 0m);
                item.SharedDiscount = ReadDecimal(spec, "sharedDiscount", 0m);
                item.DisType = ReadString(spec, "disType");
                item.DisValue = ReadString(spec, "disValue");
                // Line, print count, and ordered flag are reset, so the new row starts as not yet
                // sent whatever the factory set.
                item.Line = 0;
                item.PrintCount = 0;
                item.Ordered = false;
                // Add-ons are replaced only when the spec holds a JSON array. Otherwise the
                // factory's add-ons remain.
                if (spec.TryGetProperty("addons", out var addonsEl) && addonsEl.ValueKind == JsonValueKind.Array)
                    item.Addons = JsonSerializer.Deserialize<List<PosOrderAddonItem>>(addonsEl.GetRawText(), OrderJson.Options)
                        ?? [];

                order.Items.Add(item);
                // The print row is a clone, so later changes to the order row do not alter what is
                // printed.
                result.AddPrintItems.Add(OrderJson.CloneItem(item));
                continue;
            }

            if (kind == "removeLine")
            {
                var line = ReadInt(op, "line");
                var idx = order.Items.FindIndex(x => x.Line == line);
                if (idx < 0)
                {
                    result.Error = $"removeLine not found line={line}";
                    return result;
                }

                var removed = OrderJson.CloneItem(order.Items[idx]);
                // The cancel row always carries a negative count. For example, 2 gives -2, -3
                // stays -3, and 0 becomes -1.
                removed.Count = -Math.Abs(removed.Count == 0 ? 1 : removed.Count);
                result.CancelPrintItems.Add(removed);
                order.Items.RemoveAt(idx);
                continue;
            }

            if (kind == "setQty")
            {
                var line = ReadInt(op, "line");
                var idx = order.Items.FindIndex(x => x.Line == line);
                if (idx < 0)
                {
                    result.Error = $"setQty line not found line={line}";
                    return result;
                }

                var item = order.Items[idx];
                var oldQty = item.Count;
                var newQty = ReadInt(op, "count");
                // Quantities below 1 are rejected. Removing a row fully must go through
                // removeLine.
                if (newQty < 1)
                {
                    result.Error = $"setQty invalid count line={line}";
                    return result;
                }

                // Only the difference is printed. For example, 5 to 3 gives a -2 cancel row and 3
                // to 5 gives a +2 add row; an unchanged count prints nothing.
                if (newQty < oldQty)
                {
                    var cancelDelta = OrderJson.CloneItem(item);
                    cancelDelta.Count = -(oldQty - newQty);
                    cancelDelta.Line = item.Line;
                    result.CancelPrintItems.Add(cancelDelta);
                }
                else if (newQty > oldQty)
                {
                    var addDelta = OrderJson.CloneItem(item);
                    addDelta.Count = newQty - oldQty;
                    addDelta.Line = item.Line;
                    result.AddPrintItems.Add(addDelta);
                }

                item.Count = newQty;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns an empty string for a missing property. A non-string value comes back as its JSON
    /// text, so the number 5 becomes "5".
    /// </summary>
    private static string ReadString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return "";
        if (v.ValueKind != JsonValueKind.String)
            return v.ToString();
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Accepts numbers and numeric strings such as "7". A missing property, unparsable text, or a
    /// number outside the Int32 range gives 0.
    /// </summary>
    private static int ReadInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
        return int.TryParse(v.ToString(), out var n) ? n : 0;
    }

    /// <summary>
    /// A missing or unparsable value gives the fallback. A string is parsed with decimal.TryParse
    /// under the current culture.
    /// </summary>
    private static decimal ReadDecimal(JsonElement el, string name, decimal fallback)
    {
        if (!el.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        return decimal.TryParse(v.ToString(), out var n) ? n : fallback;
    }
}
