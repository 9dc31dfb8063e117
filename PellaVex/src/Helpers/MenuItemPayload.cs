using System.Text.Json;
using PellaVex.Models;

namespace PellaVex.Helpers;

/// <summary>
/// The item as the p_item field of PUT /Items/ carries it: the MenuItem's own JSON, with item_id
/// always set, since items read from the v2 feed carry only "id".
/// </summary>
public static class MenuItemPayload
{
    public static string ToJson(MenuItem item)
    {
        var node = JsonSerializer.SerializeToNode(item, JsonOptions.Default)!;
        node["item_id"] = item.ResolvedId;
        return node.ToJsonString();
    }
}
