/*
 * Maps one customer call button to JSON under fixed lowercase keys and supplies a stock set of six
 * buttons. CreateDefaults builds each entry through the private New helper, which sets all eight
 * properties, so no default entry relies on the property initializers.
 */
using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

// One row of the store's table-order call buttons.
public sealed class TableOrderCallRequest
{
    /// <summary>
    /// When a JSON payload omits a key, the initializer value stays in place; for example, a
    /// missing "priority" leaves NORMAL.
    /// </summary>
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "BASIC";
    [JsonPropertyName("priority")] public string Priority { get; set; } = "NORMAL";
    [JsonPropertyName("icon")] public string Icon { get; set; } = "notifications-outline";
    [JsonPropertyName("label_ko")] public string LabelKo { get; set; } = "";
    [JsonPropertyName("label_en")] public string LabelEn { get; set; } = "";
    [JsonPropertyName("label_cn")] public string LabelCn { get; set; } = "";
    [JsonPropertyName("label_my")] public string LabelMy { get; set; } = "";

    /// <summary>
    /// Each call returns a fresh list, so callers can edit it without changing later defaults.
    /// </summary>
    public static List<TableOrderCallRequest> CreateDefaults() => new()
    {
        New("WATER", "BASIC", "NORMAL", "water-outline", "물 좀 주세요", "Water please", "请给我水", "Minta air"),
        New("NAPKIN", "BASIC", "NORMAL", "file-tray-outline", "냅킨 주세요", "Napkin please", "请给我餐巾", "Minta napkin"),
        New("PLATE", "BASIC", "NORMAL", "ellipse-outline", "앞접시 주세요", "Extra plate please", "请给我小盘子", "Minta pinggan tambahan"),
        New("CUTLERY", "BASIC", "NORMAL", "restaurant-outline", "수저 주세요", "Cutlery please", "请给我餐具", "Minta sudu dan garpu"),
        New("STAFF_CALL", "SERVICE", "HIGH", "notifications-outline", "직원 불러주세요", "Call staff", "请叫服务员", "Panggil staf"),
        New("BILL", "PAYMENT", "URGENT", "receipt-outline", "계산할게요", "Bill please", "请结账", "Minta bil"),
    };

    /// <summary>
    /// The arguments map in order onto the properties, with the four labels after icon.
    /// </summary>
    private static TableOrderCallRequest New(string code, string category, string priority, string icon,
        string ko, string en, string cn, string my) =>
        new()
        {
            Code = code,
            Category = category,
            Priority = priority,
            Icon = icon,
            LabelKo = ko,
            LabelEn = en,
            LabelCn = cn,
            LabelMy = my,
        };
}
