using System.Text.Json.Serialization;

namespace PellaVex.Models;

/// <summary>
/// 保留订单行 – Held Cart Line (PellaVex)
/// Each line stores the full order detail so the order can be resumed later.
/// </summary>
public sealed class HeldCartLine
{
    /// <summary>
    /// Field names are camelCase here, unlike the snake_case keys on MenuItem, so held carts
    /// round-trip in their own format rather than the menu feed's.
    /// </summary>
    [JsonPropertyName("itemId")]
    public int ItemId { get; set; }

    [JsonPropertyName("expireId")]
    public int ExpireId { get; set; }

    [JsonPropertyName("categoryId")]
    public int CategoryId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("sst")]
    public decimal Sst { get; set; }

    /// <summary>
    /// Defaults to "1" when absent; DisValue stays a string, so parsing it into a number is left to
    /// whoever applies the discount.
    /// </summary>
    [JsonPropertyName("disType")]
    public string DisType { get; set; } = "1";

    [JsonPropertyName("disValue")]
    public string DisValue { get; set; } = "";

    [JsonPropertyName("amountDue")]
    public decimal AmountDue { get; set; }
}
