using System.Text.Json;
using System.Text.Json.Serialization;
using PellaVex.Models;

namespace PellaVex.Helpers;

/// <summary>
/// JSON of orders, order lines and discounts: the tb_orders/tb_sales columns, the last-order
/// store and the LAN packets, whose peers read camelCase keys ("id", "data").
/// </summary>
public static class OrderJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters =
        {
            new FlexibleIntConverter(),
            new FlexibleDoubleConverter(),
            new FlexibleBoolConverter()
        }
    };

    public static string SerializeItems(IEnumerable<PosOrderItem> items) =>
        JsonSerializer.Serialize(items, Options);

    /// <summary>Blank text is an empty list; malformed text throws JsonException.</summary>
    public static List<PosOrderItem> DeserializeItems(string? json) =>
        string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<PosOrderItem>>(json, Options) ?? [];

    public static string SerializeDiscounts(IEnumerable<PosDiscount> discounts) =>
        JsonSerializer.Serialize(discounts, Options);

    /// <summary>Blank text is an empty list; malformed text throws JsonException.</summary>
    public static List<PosDiscount> DeserializeDiscounts(string? json) =>
        string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<PosDiscount>>(json, Options) ?? [];

    /// <summary>A deep copy: changing the copy's lines or discounts leaves the original alone.</summary>
    public static PosOrder CloneOrder(PosOrder order) =>
        JsonSerializer.Deserialize<PosOrder>(JsonSerializer.Serialize(order, Options), Options)!;

    public static PosOrderItem CloneItem(PosOrderItem item) =>
        JsonSerializer.Deserialize<PosOrderItem>(JsonSerializer.Serialize(item, Options), Options)!;
}
