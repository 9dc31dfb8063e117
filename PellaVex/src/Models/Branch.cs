/*
 * Holds one branch's settings as read from JSON, with each wire key mapped to a property by
 * JsonPropertyName. Numeric fields go through the Flexible converters from PellaVex.Helpers rather
 * than default number handling. String fields start as empty text and a few have non-empty
 * defaults; those defaults stay in place whenever the incoming object omits the key, since
 * System.Text.Json only calls setters for keys that are present.
 */
using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

public sealed class Branch
{
    [JsonPropertyName("sn")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Sn { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    [JsonPropertyName("phone")]
    public string Phone { get; set; } = "";

    [JsonPropertyName("mobile")]
    public string Mobile { get; set; } = "";

    /// <summary>
    /// Starts as "N", so an object with no status key reads back as "N" rather than empty.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "N";

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("sst")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double Sst { get; set; }

    [JsonPropertyName("ssm")]
    public string Ssm { get; set; } = "";

    [JsonPropertyName("serviceCharge")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double ServiceCharge { get; set; }

    /// <summary>
    /// Defaults to 1 rather than 0, so a branch object without this key yields 1.
    /// </summary>
    [JsonPropertyName("sstWithPrice")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int SstWithPrice { get; set; } = 1;

    /// <summary>
    /// Starts as "R" when the key is absent.
    /// </summary>
    [JsonPropertyName("serviceType")]
    public string ServiceType { get; set; } = "R";

    /// <summary>
    /// Mapped from a snake_case key, unlike most neighbours; the attribute, not the property name,
    /// decides which key is read.
    /// </summary>
    [JsonPropertyName("delivery_fee_item_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int DeliveryFeeItemId { get; set; }

    [JsonPropertyName("deliveries")]
    public string Deliveries { get; set; } = "";

    [JsonPropertyName("dailyReportCashCountType")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int DailyReportCashCountType { get; set; }

    [JsonPropertyName("sstId")]
    public string SstId { get; set; } = "";

    [JsonPropertyName("pospw")]
    public string Pospw { get; set; } = "";

    [JsonPropertyName("mallReport")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int MallReport { get; set; }

    [JsonPropertyName("openTime")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int OpenTime { get; set; }

    [JsonPropertyName("closeTime")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int CloseTime { get; set; }

    [JsonPropertyName("businessType")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int BusinessType { get; set; }

    [JsonPropertyName("preOrderBranchsn")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PreOrderBranchsn { get; set; }

    /// <summary>
    /// The wire key spells "OKX" in capitals while the property is UseOkx; renaming the property
    /// does not change the key.
    /// </summary>
    [JsonPropertyName("useOKX")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int UseOkx { get; set; }

    /// <summary>
    /// Starts as "MY" when the incoming object has no nationCode.
    /// </summary>
    [JsonPropertyName("nationCode")]
    public string NationCode { get; set; } = "MY";

    [JsonPropertyName("posSerialNo")]
    public string PosSerialNo { get; set; } = "";

    [JsonPropertyName("machineNo")]
    public string MachineNo { get; set; } = "";

    [JsonPropertyName("permitNo")]
    public string PermitNo { get; set; } = "";

    [JsonPropertyName("is_demo")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int IsDemo { get; set; }

    [JsonPropertyName("mallAutoLoginUrl")]
    public string MallAutoLoginUrl { get; set; } = "";

    [JsonPropertyName("hq")]
    public string Hq { get; set; } = "";
}
