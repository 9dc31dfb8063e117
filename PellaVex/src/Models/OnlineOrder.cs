/*
 * Defines the shapes for online and pre-order drafts: a DTO read from the bridge's online orders
 * list, a plain draft for UI edits, a delivery-status row whose loosely typed JSON fields are
 * turned into typed ones, and the cart line format posted back to the bridge. A PreOrderOnlineInfo
 * should be deserialized and then have Normalize called on it. ApplyDelivery and ApplyAll copy
 * only the typed DeliveryOrderId, DriverEtaMin and DriverDistanceM, not the raw JsonElement
 * fields. Merging from an un-normalized source therefore copies an empty id and null driver
 * figures.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

/// <summary>
/// One draft row returned by <c>bridge/online_orders.php</c> (web / phone / walk-in pre-orders).
/// </summary>
public sealed class OnlineOrderDto
{
    [JsonPropertyName("sn")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Sn { get; set; }

    [JsonPropertyName("created")]
    public string Created { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("phone")]
    public string Phone { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    [JsonPropertyName("memo")]
    public string Memo { get; set; } = "";

    [JsonPropertyName("delivery_memo")]
    public string DeliveryMemo { get; set; } = "";

    [JsonPropertyName("table_no")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TableNo { get; set; }

    /// <summary>
    /// Kept as a raw element because the value may be a JSON array or a string holding JSON; when
    /// the key is missing the property stays default with ValueKind Undefined, which whatever reads
    /// it has to tolerate.
    /// </summary>
    [JsonPropertyName("items")]
    public JsonElement Items { get; set; } // array or JSON-string (handled by parser)

    [JsonPropertyName("payment")]
    public string Payment { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("pay_status")]
    public string PayStatus { get; set; } = "";

    [JsonPropertyName("amount_due")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double AmountDue { get; set; }

    /// <summary>
    /// Raw element so a number, a JSON null (ValueKind Null) and a missing key (Undefined) can be
    /// told apart; OnlineOrderDraft carries the same value as a nullable int.
    /// </summary>
    [JsonPropertyName("party_size")]
    public JsonElement PartySize { get; set; } // may be number, null, or missing

    [JsonPropertyName("sent_sms")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int SentSms { get; set; }

    [JsonPropertyName("riderCalled")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int RiderCalled { get; set; }

    [JsonPropertyName("delivery_fee")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double DeliveryFee { get; set; }

    [JsonPropertyName("member_sn")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int MemberSn { get; set; }

    [JsonPropertyName("client_ip")]
    public string ClientIp { get; set; } = "";

    [JsonPropertyName("ip_blocked")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int IpBlocked { get; set; }

    [JsonPropertyName("daily_no")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int DailyNo { get; set; }

    [JsonPropertyName("delivery_fee_item_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int DeliveryFeeItemId { get; set; }

    [JsonPropertyName("order")]
    public JsonElement Order { get; set; } // JSON text or array of lines
}

/// <summary>
/// Form/update payload for UI actions (cancel / block / hold-to-cart / save-local).
/// </summary>
public sealed class OnlineOrderDraft
{
    public int Sn { get; set; }
    public string Created { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Memo { get; set; } = "";
    public string DeliveryMemo { get; set; } = "";
    public int TableNo { get; set; }
    /// <summary>
    /// Defaults to the text of an empty JSON array, so a draft with no lines still holds parseable
    /// JSON.
    /// </summary>
    public string ItemsJson { get; set; } = "[]";
    public string Payment { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public string PayStatus { get; set; } = "";
    public double AmountDue { get; set; }
    public int? PartySize { get; set; }
    public int SentSms { get; set; }
    public int RiderCalled { get; set; }
    public double DeliveryFee { get; set; }
    public int MemberSn { get; set; }
    public string ClientIp { get; set; } = "";
    /// <summary>
    /// A bool here, whereas OnlineOrderDto carries ip_blocked as an int.
    /// </summary>
    public bool IpBlocked { get; set; }
    public int DailyNo { get; set; }
    public int DeliveryFeeItemId { get; set; }
    public string OrderJson { get; set; } = "";
}

/// <summary>
/// Subset of <c>bridge/pre_orders.php</c> fields used by the Online menu card.
/// </summary>
public sealed class PreOrderOnlineInfo
{
    [JsonPropertyName("sn")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Sn { get; set; }

    /// <summary>
    /// These string properties have no initializer, so a key missing from the response leaves them
    /// null; ApplyDelivery turns null driver fields into empty strings but copies the others as
    /// they are.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("address")]
    public string Address { get; set; }

    [JsonPropertyName("memo")]
    public string Memo { get; set; }

    [JsonPropertyName("delivery_memo")]
    public string DeliveryMemo { get; set; }

    [JsonPropertyName("payment")]
    public string Payment { get; set; }

    [JsonPropertyName("pay_status")]
    public string PayStatus { get; set; }

    [JsonPropertyName("sent_sms")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int SentSms { get; set; }

    [JsonPropertyName("delivery_fee")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double DeliveryFee { get; set; }

    [JsonPropertyName("riderCalled")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int RiderCalled { get; set; }

    // ── 外卖 / GrabFood 状态 ─────────────────────────────────────

    /// <summary>pending / requested / assigned / arriving / delivered / cancelled / failed</summary>
    [JsonPropertyName("delivery_status")]
    public string DeliveryStatus { get; set; }

    /// <summary>快递单号（原始 JSON 值）</summary>
    [JsonPropertyName("delivery_order_id")]
    public JsonElement DeliveryOrderIdRaw { get; set; }

    [JsonPropertyName("delivery_provider")]
    public string DeliveryProvider { get; set; }

    [JsonPropertyName("delivery_requested_at")]
    public string DeliveryRequestedAt { get; set; }

    [JsonPropertyName("driver_name")]
    public string DriverName { get; set; }

    [JsonPropertyName("driver_phone")]
    public string DriverPhone { get; set; }

    [JsonPropertyName("driver_plate")]
    public string DriverPlate { get; set; }

    [JsonPropertyName("driver_eta_min")]
    public JsonElement DriverEtaMinRaw { get; set; }

    [JsonPropertyName("driver_distance_m")]
    public JsonElement DriverDistanceMRaw { get; set; }

    /// <summary>由 <see cref="DeliveryOrderIdRaw"/> 转换得到的快递单号文本。</summary>
    [JsonIgnore]
    public string DeliveryOrderId { get; set; } = "";

    [JsonIgnore] public int? DriverEtaMin { get; set; }
    [JsonIgnore] public int? DriverDistanceM { get; set; }

    /// <summary>将原始 JSON 字段转换为顶层类型化字段。</summary>
    public PreOrderOnlineInfo Normalize()
    {
        // Overwrites the typed fields from the raw elements on each call, so a value set directly
        // on DeliveryOrderId is replaced; returning this lets the call be chained right after
        // deserializing.
        DeliveryOrderId = JsonText(DeliveryOrderIdRaw);
        DriverEtaMin = JsonInt(DriverEtaMinRaw);
        DriverDistanceM = JsonInt(DriverDistanceMRaw);
        return this;
    }

    /// <summary>仅合并快递相关字段。</summary>
    public void ApplyDelivery(PreOrderOnlineInfo src)
    {
        RiderCalled = src.RiderCalled;
        DeliveryStatus = src.DeliveryStatus;
        DeliveryOrderId = src.DeliveryOrderId;
        DeliveryProvider = src.DeliveryProvider;
        // The request time is replaced only when the source has a non-blank value, so a refresh
        // without it keeps the earlier timestamp; every other delivery field is overwritten, nulls
        // included.
        if (!string.IsNullOrWhiteSpace(src.DeliveryRequestedAt))
        DeliveryRequestedAt = src.DeliveryRequestedAt;
        DriverName = src.DriverName ?? "";
        DriverPhone = src.DriverPhone ?? "";
        DriverPlate = src.DriverPlate ?? "";
        DriverEtaMin = src.DriverEtaMin;
        DriverDistanceM = src.DriverDistanceM;
    }

    /// <summary>将另一个 sn 支付/正文字段合并到本行；保留本地行标识。</summary>
    public void ApplyAll(PreOrderOnlineInfo src)
    {
        // Sn is not copied, so the target keeps its own row key while taking the body, payment and
        // delivery fields from src.
        Type = src.Type;
        Address = src.Address;
        Memo = src.Memo;
        DeliveryMemo = src.DeliveryMemo;
        Payment = src.Payment;
        PayStatus = src.PayStatus;
        SentSms = src.SentSms;
        DeliveryFee = src.DeliveryFee;
        ApplyDelivery(src);
    }

    /// <summary>
    /// A string yields its text and a number its literal JSON text, so 12345 becomes "12345" and
    /// 1.50 stays "1.50"; null, missing and every other kind give an empty string.
    /// </summary>
    private static string JsonText(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Number => e.GetRawText(),
        _ => ""
    };

    private static int? JsonInt(JsonElement e)
    {
        // Numbers are rounded with Math.Round's default midpoint-to-even rule, so 7.6 gives 8 and
        // 2.5 gives 2.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var n)) return (int)Math.Round(n);
        // Numeric strings parse with NumberStyles.Any under the invariant culture, so "1,200"
        // gives 1200 and " 12.4 " gives 12; unparsable text, JSON null and missing values fall
        // through to null.
        if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var s))
            return (int)Math.Round(s);
        return null;
    }
}

/// <summary>
/// External cart line for POST /bridge/pos_*.php (SytaNor <c>$tray</c> format).
/// </summary>
public sealed class ExternalLine
{
    public int ItemId { get; set; }
    /// <summary>
    /// Defaults to one unit, so a line built without setting Count still carries a quantity of 1.
    /// </summary>
    public int Count { get; set; } = 1;
    public decimal Price { get; set; }
    public string Name { get; set; } = "";
    public decimal AmountDis { get; set; }
    public string Option { get; set; } = "";
    public string Selections { get; set; } = "";
    public string Flavors { get; set; } = "";
    public string Memo { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null, so addons can be appended without a null check.
    /// </summary>
    public List<ExternalAddon> Addons { get; set; } = new();
}

/// <summary>
/// Addon reference nested in an ExternalLine, identified only by item id and count; no price or
/// name is carried.
/// </summary>
public sealed class ExternalAddon
{
    public int ItemId { get; set; }
    public int Count { get; set; }
}
