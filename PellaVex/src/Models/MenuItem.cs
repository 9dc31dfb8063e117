/*
 * Holds one menu row read from JSON. Nearly every numeric field is passed through the flexible int
 * or double converters from Helpers instead of the serializer's default number reading. Several
 * facts can arrive under two keys: item_id or id, unit_price or price, name or item_name,
 * pic_filename or image, and best or best_menu. Both keys are kept, and the computed Resolved
 * properties take the first when it is non-zero or non-blank, otherwise the second. Code that
 * selects items or builds cart lines should read those Resolved values rather than either raw
 * field.
 */
using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

/// <summary>
/// 菜单项 – Menu Item (PellaVex)
/// </summary>
public sealed class MenuItem
{
    /// <summary>
    /// First choice for ResolvedId, where zero means absent: with item_id 0 and id 17 the resolved
    /// id is 17, and with item_id 5 and id 17 it is 5.
    /// </summary>
    [JsonPropertyName("item_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ItemId { get; set; }
    /// <summary>
    /// SytaNor v2.0 <c>get_menus</c> uses <c>id</c> (not <c>item_id</c>) in JSON.
    /// Use <see cref="ResolvedId"/> for selection, cart line <c>ItemId</c>, etc.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; set; }

    /// <summary>
    /// Preferred display name for ResolvedName; a null, empty or whitespace-only value makes it
    /// fall back to ItemName.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; } = "";
    [JsonPropertyName("name_kr")]
    public string? NameKr { get; set; } = "";
    [JsonPropertyName("name_cn")]
    public string? NameCn { get; set; } = "";
    /// <summary>
    /// ResolvedPrice uses this unless it is exactly 0, so unit_price 0 with price 12.5 yields 12.5,
    /// and a zero unit price always defers to price.
    /// </summary>
    [JsonPropertyName("unit_price")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double UnitPrice { get; set; }
    /// <summary>SytaNor v2.0 <c>get_menus</c> sometimes uses <c>price</c> instead of <c>unit_price</c>.</summary>
    [JsonPropertyName("price")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double Price { get; set; }
    [JsonPropertyName("category_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int CategoryId { get; set; }
    [JsonPropertyName("place_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PlaceId { get; set; }
    [JsonPropertyName("placeId2")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PlaceId2 { get; set; }
    /// <summary>
    /// Second choice for ResolvedImage, used only when Image is null, empty or whitespace.
    /// </summary>
    [JsonPropertyName("pic_filename")]
    public string? PicFilename { get; set; } = "";
    [JsonPropertyName("options")]
    public string? Options { get; set; } = "";
    [JsonPropertyName("selections")]
    public string? Selections { get; set; } = "";
    [JsonPropertyName("sst")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double Sst { get; set; }
    [JsonPropertyName("description")]
    public string? Description { get; set; } = "";
    [JsonPropertyName("deleted")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Deleted { get; set; }
    [JsonPropertyName("outof_stock")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int OutOfStock { get; set; }
    [JsonPropertyName("priority")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Priority { get; set; }
    [JsonPropertyName("individual")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Individual { get; set; }
    [JsonPropertyName("maxAddons")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int MaxAddons { get; set; }
    [JsonPropertyName("item_number")]
    public string? ItemNumber { get; set; } = "";
    [JsonPropertyName("addons")]
    public string? Addons { get; set; } = "";

    /// <summary>
    /// Starts at 1, and the serializer leaves the initializer in place when the key is absent, so a
    /// missing visible_online_menu counts as 1; the same holds for VisiblePosMenu.
    /// </summary>
    [JsonPropertyName("visible_online_menu")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int VisibleOnlineMenu { get; set; } = 1;

    [JsonPropertyName("visible_pos_menu")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int VisiblePosMenu { get; set; } = 1;

    [JsonPropertyName("time_limit")]
    public string? TimeLimit { get; set; } = "";

    /// <summary>
    /// Initialized to an empty string like the other text fields, but an explicit JSON null still
    /// overwrites it with null, hence the nullable type.
    /// </summary>
    [JsonPropertyName("flavors")]
    public string? Flavors { get; set; } = string.Empty;

    /// <summary>SytaNor v2.0 <c>get_menus</c>: JSON field <c>item_name</c> holds the display name.</summary>
    [JsonPropertyName("item_name")]
    public string? ItemName { get; set; } = "";
    [JsonPropertyName("best_menu")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int BestMenu { get; set; }
    /// <summary>
    /// ResolvedBest takes this when non-zero and otherwise BestMenu, so best 0 with best_menu 1
    /// resolves to 1.
    /// </summary>
    [JsonPropertyName("best")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Best { get; set; }
    [JsonPropertyName("quantity")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Quantity { get; set; }
    [JsonPropertyName("displayType")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int DisplayType { get; set; }
    [JsonPropertyName("units")]
    public string? Units { get; set; } = "";
    [JsonPropertyName("reduceItems")]
    public string? ReduceItems { get; set; } = "";
    [JsonPropertyName("reduce")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Reduce { get; set; }

    /// <summary>First non-zero of <see cref="ItemId"/> / <see cref="Id"/> (SytaNor v2.0 uses <c>id</c>).</summary>
    public int ResolvedId => ItemId != 0 ? ItemId : Id;

    /// <summary>JSON <c>name</c> else SytaNor v2.0 <c>item_name</c>.</summary>
    public string ResolvedName =>
        !string.IsNullOrWhiteSpace(Name) ? Name! : ItemName!;

    /// <summary><c>unit_price</c>, else SytaNor v2.0 <c>price</c>.</summary>
    public double ResolvedPrice => UnitPrice != 0 ? UnitPrice : Price;

    /// <summary>SytaNor v2.0 <c>image</c> else <c>pic_filename</c>.</summary>
    public string? ResolvedImage =>
        !string.IsNullOrWhiteSpace(Image) ? Image : PicFilename;

    /// <summary><c>best</c>, else SytaNor v2.0 legacy <c>best_menu</c>.</summary>
    public int ResolvedBest => Best != 0 ? Best : BestMenu;

    /// <summary>SytaNor v2.0 <c>get_menus</c> alternative image key</summary>
    [JsonPropertyName("image")]
    public string? Image { get; set; } = "";
}
