/*
 * Holds records bound to the POS backend's JSON for the cash-up session, customers, error log
 * rows, discounts and order addon lines. PosCashup.Create is the only behavior: it builds a
 * session with Id 0, CashupId -1, an empty CloseDate and OpenDate set to the current local time.
 * PosCustomer reads every number through the flexible converters, while PosCashup and PosDiscount
 * use plain int and decimal properties. SystemErrorRow and PosOrderAddonItem carry no JSON names
 * at all.
 */
using System.Text.Json.Serialization;

namespace PellaVex.Models;

public sealed class PosCashup
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    /// <summary>
    /// OpenDate is stamped from DateTime.Now as a 24-hour, zero-padded year-month-day
    /// hour:minute:second string; CashupId -1 matches the property default, so a Create result and
    /// a deserialized row missing cashupId look alike there.
    /// </summary>
    public static PosCashup Create(string day) => new()
    {
        Id = 0,
        CashupId = -1,
        Day = day,
        OpenDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        CloseDate = ""
    };

    /// <summary>
    /// Defaults to -1 rather than 0, so an absent cashupId differs from an explicit 0.
    /// </summary>
    [JsonPropertyName("cashupId")] public int CashupId { get; set; } = -1;
    [JsonPropertyName("day")] public string Day { get; set; } = "";
    [JsonPropertyName("openDate")] public string OpenDate { get; set; } = "";
    [JsonPropertyName("closeDate")] public string CloseDate { get; set; } = "";
    [JsonPropertyName("openAmountCash")] public decimal OpenAmountCash { get; set; }
    /// <summary>
    /// The opening tallies are integers kept apart from the decimal OpenAmountCash; nothing in this
    /// class sums them, so OpenAmountCash is not derived from them here.
    /// </summary>
    [JsonPropertyName("open5Cent")] public int Open5Cent { get; set; }
    [JsonPropertyName("open10Cent")] public int Open10Cent { get; set; }
    [JsonPropertyName("open20Cent")] public int Open20Cent { get; set; }
    [JsonPropertyName("open50Cent")] public int Open50Cent { get; set; }
    [JsonPropertyName("open1rm")] public int Open1Rm { get; set; }
    [JsonPropertyName("open5rm")] public int Open5Rm { get; set; }
    [JsonPropertyName("open10rm")] public int Open10Rm { get; set; }
    [JsonPropertyName("open20rm")] public int Open20Rm { get; set; }
    [JsonPropertyName("open50rm")] public int Open50Rm { get; set; }
    [JsonPropertyName("open100rm")] public int Open100Rm { get; set; }
    [JsonPropertyName("amountECash")] public decimal AmountECash { get; set; }
    [JsonPropertyName("amountCash")] public decimal AmountCash { get; set; }
    [JsonPropertyName("amountCard")] public decimal AmountCard { get; set; }
    [JsonPropertyName("amountVoucher")] public decimal AmountVoucher { get; set; }
    /// <summary>
    /// Stored as received; this class does not check it against the sum of AmountCash, AmountCard,
    /// AmountECash and AmountVoucher, and CountTotal is likewise not checked against the counts.
    /// </summary>
    [JsonPropertyName("amountTotal")] public decimal AmountTotal { get; set; }
    [JsonPropertyName("countCash")] public int CountCash { get; set; }
    [JsonPropertyName("countCard")] public int CountCard { get; set; }
    [JsonPropertyName("countECash")] public int CountECash { get; set; }
    [JsonPropertyName("countVoucher")] public int CountVoucher { get; set; }
    [JsonPropertyName("countTotal")] public int CountTotal { get; set; }
    [JsonPropertyName("closedAmountCash")] public decimal ClosedAmountCash { get; set; }
    [JsonPropertyName("closedAmountCard")] public decimal ClosedAmountCard { get; set; }
    [JsonPropertyName("closedAmountTotal")] public decimal ClosedAmountTotal { get; set; }
    [JsonPropertyName("closedAmountDue")] public decimal ClosedAmountDue { get; set; }
}

/// <summary>
/// SytaNor <c>customers</c> row. Column is <c>disValue</c> (not <c>discount</c>).
/// </summary>
public sealed class PosCustomer
{
    /// <summary>
    /// Id and PersonId go through FlexibleIntConverter, as each numeric customer field goes through
    /// the flexible int or double converter.
    /// </summary>
    [JsonPropertyName("id")] [JsonConverter(typeof(Helpers.FlexibleIntConverter))] public int Id { get; set; }
    [JsonPropertyName("person_id")] [JsonConverter(typeof(Helpers.FlexibleIntConverter))] public int PersonId { get; set; }
    [JsonPropertyName("phone_number")] public string PhoneNumber { get; set; } = "";
    [JsonPropertyName("barcode")] public string Barcode { get; set; } = "";
    [JsonPropertyName("first_name")] public string FirstName { get; set; } = "";
    /// <summary>
    /// Read from the disValue key and held as a double here, while PosDiscount holds its own
    /// disValue as a decimal.
    /// </summary>
    [JsonPropertyName("disValue")] [JsonConverter(typeof(Helpers.FlexibleDoubleConverter))] public double DisValue { get; set; }
    [JsonPropertyName("disType")] public string DisType { get; set; } = "0";
    [JsonPropertyName("earn_point_rate")] [JsonConverter(typeof(Helpers.FlexibleDoubleConverter))] public double EarnPointRate { get; set; }
    [JsonPropertyName("points")] [JsonConverter(typeof(Helpers.FlexibleDoubleConverter))] public double Points { get; set; }
    [JsonPropertyName("prepaid")] [JsonConverter(typeof(Helpers.FlexibleDoubleConverter))] public double Prepaid { get; set; }
    [JsonPropertyName("grade")] [JsonConverter(typeof(Helpers.FlexibleIntConverter))] public int Grade { get; set; }
    [JsonPropertyName("grade_expire")] public string GradeExpire { get; set; } = "";
    [JsonPropertyName("visitCount")] [JsonConverter(typeof(Helpers.FlexibleIntConverter))] public int VisitCount { get; set; }
    [JsonPropertyName("amountDue")] [JsonConverter(typeof(Helpers.FlexibleDoubleConverter))] public double AmountDue { get; set; }
}

/// <summary>
/// Row from SytaNor <c>system_errors</c> audit trail
/// (<c>id, error, read, created</c>).
/// </summary>
public sealed class SystemErrorRow
{
    /// <summary>
    /// No JsonPropertyName attributes, so binding to the id, error, read and created keys depends
    /// on the serializer options or row mapping the caller uses.
    /// </summary>
    public int Id { get; set; }
    public string Error { get; set; } = "";
    public int Read { get; set; }
    public string Created { get; set; } = "";
}

public sealed class PosDiscount
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("disValue")] public decimal DisValue { get; set; }
    [JsonPropertyName("disType")] public string DisType { get; set; } = "0";
    [JsonPropertyName("amountDis")] public decimal AmountDis { get; set; }
    [JsonPropertyName("amountPoints")] public decimal AmountPoints { get; set; }
    [JsonPropertyName("extra")] public string Extra { get; set; } = "";
}

public sealed class PosOrderAddonItem
{
    /// <summary>
    /// Plain addon line with no JSON names; PriceNet, SstAmount, AmountDis and AmountDue are stored
    /// values that nothing in this class computes from Price, Count or Sst.
    /// </summary>
    public int ItemId { get; set; }
    public decimal Price { get; set; }
    public int Count { get; set; }
    public decimal Sst { get; set; }
    public decimal PriceNet { get; set; }
    public decimal SstAmount { get; set; }
    public string DisType { get; set; } = "1";
    public string DisValue { get; set; } = "";
    public decimal AmountDis { get; set; }
    public decimal AmountDue { get; set; }
    public string Name { get; set; } = "";
}
