/*
 * Holds the data shapes for point-of-sale orders, sales, payments, printers, print jobs, staff,
 * tables and schedules. Apart from two factory methods and one clone method, it has no logic.
 * PosOrderItem is the line type inside PosOrder, PosSale and SaleOrderPayload, so adding or
 * renaming an item field changes all three JSON shapes at once. Types that carry JsonPropertyName
 * pin their wire names. Types without it take their names from whatever serializer options the
 * caller uses. Result types expose init-only properties, so their values are fixed once the object
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

/// <summary>
/// Describes one ordered line. Count defaults to 1, so a new item stands for a single unit until it
/// is set otherwise.
/// </summary>
public sealed class PosOrderItem
{
    /// <summary>1-based display number only (never DB id).</summary>
    public int Line { get; set; }

    public string Name { get; set; } = "";
    /// <summary>
    /// When FeeKind is null, the key is left out of serialized JSON instead of being written as
    /// null. The other strings default to empty, so they stay non-null unless a caller assigns
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FeeKind { get; set; }
    public decimal Price { get; set; }
    public string Desc { get; set; } = "";
    public int Count { get; set; } = 1;
    public string Option { get; set; } = "";
    public string Selections { get; set; } = "";
    public string Flavors { get; set; } = "";
    /// <summary>
    /// Addons starts as an empty list, so callers can add to it straight away without a null check.
    /// </summary>
    public List<PosOrderAddonItem> Addons { get; set; } = [];
    public decimal AmountDis { get; set; }
    public decimal AmountDue { get; set; }
    /// <summary>
    /// The item-level discount type defaults to "1", while PosOrder.DisType defaults to "0" and
    /// SaleOrderPayload.DisType defaults to empty. Copying values between these types should
    /// therefore set it explicitly rather than rely on defaults.
    /// </summary>
    public string DisType { get; set; } = "1";
    public string DisValue { get; set; } = "";
    public decimal SharedDiscount { get; set; }
    public bool Takeout { get; set; }
    public int PrintCount { get; set; }
    public int ItemId { get; set; }
    public int ExpireId { get; set; }
    public int Individual { get; set; }
    public decimal Sst { get; set; }
    public string Memo { get; set; } = "";
    public bool Ordered { get; set; }
    /// <summary>Line amount excl. tax.</summary>
    public decimal PriceNet { get; set; }
    public decimal SstAmount { get; set; }
}

/// <summary>
/// Holds an open order with its lines and totals. Only PartySize has an explicit JSON name, so
/// every other key depends on the serializer's naming policy.
/// </summary>
public sealed class PosOrder
{
    public int Id { get; set; }
    public int DailyId { get; set; }
    public int RefId { get; set; }
    public string RefName { get; set; } = "";
    public List<PosOrderItem> Items { get; set; } = [];
    public decimal AmountDis { get; set; }
    public string DisValue { get; set; } = "";
    public decimal AmountDue { get; set; }
    public decimal AmountDueGroup { get; set; }
    public string DisType { get; set; } = "0";
    public string DisBarcode { get; set; } = "";
    public decimal AmountSubtotal { get; set; }
    public decimal AmountTax { get; set; }
    public decimal AmountServiceCharge { get; set; }
    public string Created { get; set; } = "";
    public int Status { get; set; }
    public decimal ExtraCharge { get; set; }
    public bool Takeout { get; set; }
    public bool Delivery { get; set; }
    public bool Updated { get; set; }
    public int GroupId { get; set; }
    /// <summary>
    /// DiscountData starts as an empty list, so an order with no discounts serializes as an empty
    /// array rather than null.
    /// </summary>
    public List<PosDiscount> DiscountData { get; set; } = [];
    public int LastOrderItemLine { get; set; }
    public string SignReceipt { get; set; } = "";
    public int HasServiceCharge { get; set; }
    /// <summary>Guest count for dine-in; serialized as snake_case <c>party_size</c>.</summary>
    [JsonPropertyName("party_size")]
    public int PartySize { get; set; }
    /// <summary>0%-rated sale flag.</summary>
    public int ZeroRated { get; set; }
    /// <summary>JSON <c>{reservation_id, voucher}</c> or empty.</summary>
    public string SeniorInfo { get; set; } = "";
}

/// <summary>
/// Carries computed totals as init-only values, so a totals object cannot be changed after it is
/// built.
/// </summary>
public sealed class OrderTotals
{
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Sst { get; init; }
    public decimal Ssc { get; init; }
    public decimal AmountDue { get; init; }
}

/// <summary>
/// Pairs an integer id with a raw string payload. The payload is stored as given and is not parsed
/// by this type.
/// </summary>
public sealed class PosPacket
{
    public int Id { get; set; }
    public string Data { get; set; } = "";
}

/// <summary>
/// Each property has a camelCase JSON name, so the printer configuration keeps its keys under any
/// naming policy. Connection defaults to "lan" when the key is missing.
/// </summary>
public sealed class PosPrinter
{
    [JsonPropertyName("placeId")]
    public int PlaceId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("connection")]
    public string Connection { get; set; } = "lan";

    /// <summary>
    /// The USB ids are nullable, so a missing or null key reads as null rather than 0. This lets a
    /// caller tell "not set" apart from a real id of zero.
    /// </summary>
    [JsonPropertyName("usbVendorId")]
    public int? UsbVendorId { get; set; }

    [JsonPropertyName("usbProductId")]
    public int? UsbProductId { get; set; }

    /// <summary>USB printer: printer, cash_drawer, cash_drawer_printer.</summary>
    [JsonPropertyName("usbMode")]
    public string UsbMode { get; set; } = "printer";
}

/// <summary>Result of sending bytes to a printer.</summary>
public sealed class PrinterSendResult
{
    /// <summary>
    /// Ok and Uncertain are separate flags, so a caller must check Uncertain as well as Ok to see
    /// the full outcome of a send.
    /// </summary>
    public bool Ok { get; init; }
    /// <summary>True when transmission finished but the device may not have accepted the job.</summary>
    public bool Uncertain { get; init; }
    public string Error { get; init; } = "";
    public string Host { get; init; } = "";
}

/// <summary>A captured print job.</summary>
public sealed class PrintJobCapture
{
    public int PlaceId { get; init; }
    public string PrinterName { get; init; } = "";
    public string Connection { get; init; } = "";
    public string DeviceId { get; init; } = "";
    /// <summary>
    /// Bytes defaults to an empty array rather than null, so a capture built without data still has
    /// a readable length of zero.
    /// </summary>
    public byte[] Bytes { get; init; } = [];
    /// <summary>Decoded receipt content.</summary>
    public string Text { get; init; } = "";
}

/// <summary>
/// Holds a completed sale. Every property has a fixed JSON name, and the wire names mix camelCase
/// ("amountDue") with snake_case ("sale_id", "party_size"). A global naming policy does not change
/// them, so renaming a C# property keeps the wire format.
/// </summary>
public sealed class PosSale
{
    /// <summary>
    /// "id" and "sale_id" are separate keys, so Id and SaleId hold two independent values and one
    /// is not derived from the other.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("sale_id")]
    public int SaleId { get; set; }

    [JsonPropertyName("orderId")]
    public int OrderId { get; set; }

    [JsonPropertyName("dailyId")]
    public int DailyId { get; set; }

    [JsonPropertyName("refName")]
    public string RefName { get; set; } = "";

    [JsonPropertyName("items")]
    public List<PosOrderItem> Items { get; set; } = [];

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// ServiceType defaults to "R" when the key is missing or when a sale is built in code without
    /// setting it.
    /// </summary>
    [JsonPropertyName("serviceType")]
    public string ServiceType { get; set; } = "R";

    [JsonPropertyName("amountDue")]
    public decimal AmountDue { get; set; }

    /// <summary>
    /// RoundedDue is stored next to AmountDue rather than computed from it, so the two must be set
    /// separately.
    /// </summary>
    [JsonPropertyName("roundedDue")]
    public decimal RoundedDue { get; set; }

    [JsonPropertyName("amountDis")]
    public decimal AmountDis { get; set; }

    [JsonPropertyName("amountTendered")]
    public decimal AmountTendered { get; set; }

    [JsonPropertyName("amountSubtotal")]
    public decimal AmountSubtotal { get; set; }

    [JsonPropertyName("amountTax")]
    public decimal AmountTax { get; set; }

    [JsonPropertyName("amountServiceCharge")]
    public decimal AmountServiceCharge { get; set; }

    [JsonPropertyName("amountVoucher")]
    public decimal AmountVoucher { get; set; }

    [JsonPropertyName("changeDue")]
    public decimal ChangeDue { get; set; }

    [JsonPropertyName("created")]
    public string Created { get; set; } = "";

    [JsonPropertyName("extraCharge")]
    public decimal ExtraCharge { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    /// <summary>
    /// Synced is an int, not a bool, so it round-trips as a JSON number.
    /// </summary>
    [JsonPropertyName("synced")]
    public int Synced { get; set; }

    [JsonPropertyName("sellerPersonId")]
    public int SellerPersonId { get; set; }

    [JsonPropertyName("disBarcode")]
    public string DisBarcode { get; set; } = "";

    [JsonPropertyName("discountData")]
    public List<PosDiscount> DiscountData { get; set; } = [];

    [JsonPropertyName("details")]
    public string Details { get; set; } = "";

    /// <summary><c>{"rates":[…],"vouchers":[…]}</c>.</summary>
    [JsonPropertyName("taxData")]
    public string TaxData { get; set; } = "";

    [JsonPropertyName("zeroRated")]
    public int ZeroRated { get; set; }

    [JsonPropertyName("transactionId")]
    public string TransactionId { get; set; } = "";

    [JsonPropertyName("sequence")]
    public int Sequence { get; set; }

    /// <summary>
    /// The e-invoice fields are all stored values. Nothing in this type links EinvoiceRequested or
    /// EinvoiceSubmitted to the number, UUID, QR or fail-reason strings.
    /// </summary>
    [JsonPropertyName("einvoiceRequested")]
    public bool EinvoiceRequested { get; set; }

    [JsonPropertyName("einvoiceNumber")]
    public string EinvoiceNumber { get; set; } = "";

    [JsonPropertyName("einvoiceUuid")]
    public string EinvoiceUuid { get; set; } = "";

    [JsonPropertyName("einvoiceQr")]
    public string EinvoiceQr { get; set; } = "";

    [JsonPropertyName("einvoiceSubmitted")]
    public bool EinvoiceSubmitted { get; set; }

    [JsonPropertyName("einvoiceSubmittedAt")]
    public string EinvoiceSubmittedAt { get; set; } = "";

    [JsonPropertyName("einvoiceFailReason")]
    public string EinvoiceFailReason { get; set; } = "";

    [JsonPropertyName("voucherLabel")]
    public string VoucherLabel { get; set; } = "";

    [JsonPropertyName("party_size")]
    public int PartySize { get; set; }

    [JsonPropertyName("receiptBannerText")]
    public string ReceiptBannerText { get; set; } = "";

    [JsonPropertyName("signReceipt")]
    public string SignReceipt { get; set; } = "";

    /// <summary>JSON: {"reservation_id":"","voucher":"{table}"}.</summary>
    [JsonPropertyName("seniorInfo")]
    public string SeniorInfo { get; set; } = "";
}

/// <summary>
/// Holds an order as sent with its sale. The "_local_db" keys carry the local sale and order ids
/// under snake_case names, while the other keys are camelCase.
/// </summary>
public sealed class SaleOrderPayload
{
    [JsonPropertyName("sale_id_local_db")]
    public int SaleIdLocalDb { get; set; }

    [JsonPropertyName("order_id_local_db")]
    public int OrderIdLocalDb { get; set; }

    [JsonPropertyName("dailyId")]
    public int DailyId { get; set; }

    [JsonPropertyName("items")]
    public List<PosOrderItem> Items { get; set; } = [];

    [JsonPropertyName("amountDis")]
    public decimal AmountDis { get; set; }

    [JsonPropertyName("amountDue")]
    public decimal AmountDue { get; set; }

    [JsonPropertyName("amountDueGroup")]
    public decimal AmountDueGroup { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("extraCharge")]
    public decimal ExtraCharge { get; set; }

    [JsonPropertyName("takeout")]
    public bool Takeout { get; set; }

    [JsonPropertyName("delivery")]
    public bool Delivery { get; set; }

    [JsonPropertyName("updated")]
    public bool Updated { get; set; }

    [JsonPropertyName("groupId")]
    public int GroupId { get; set; }

    [JsonPropertyName("disValue")]
    public string DisValue { get; set; } = "";

    /// <summary>
    /// DisType defaults to empty here, unlike PosOrder's "0". A payload built without copying the
    /// order's value sends "".
    /// </summary>
    [JsonPropertyName("disType")]
    public string DisType { get; set; } = "";

    [JsonPropertyName("disBarcode")]
    public string DisBarcode { get; set; } = "";

    [JsonPropertyName("discountData")]
    public List<PosDiscount> DiscountData { get; set; } = [];

    /// <summary>
    /// SaleTime is a plain string. Its format depends on whoever fills it in, not on this type.
    /// </summary>
    [JsonPropertyName("sale_time")]
    public string SaleTime { get; set; } = "";
}

/// <summary>
/// Pairs a person id with a barcode under fixed camelCase keys.
/// </summary>
public sealed class PurchaseEvent
{
    [JsonPropertyName("personId")]
    public int PersonId { get; set; }

    [JsonPropertyName("barcode")]
    public string Barcode { get; set; } = "";
}

/// <summary>
/// Collects the amounts and options for one payment. It has no JSON attributes, so its keys follow
/// the serializer options in use. Tendered amounts are split into voucher, cash and card next to
/// the overall AmountTendered, and no total is computed here.
/// </summary>
public sealed class PaymentPayData
{
    public decimal AmountDue { get; set; }
    public decimal AmountTendered { get; set; }
    public decimal ChangeDue { get; set; }
    public decimal AmountTenderedVoucher { get; set; }
    public decimal AmountTenderedCash { get; set; }
    public decimal AmountTenderedCard { get; set; }
    /// <summary>When true, skip the customer receipt print in this flow.</summary>
    public bool SkipReceiptPrint { get; set; }
    public string VoucherLabel { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string TransationOrderId { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
}

/// <summary>Cash-up build result.</summary>
public sealed class CashupApplyResult
{
    public decimal AmountTendered { get; init; }
    public decimal ChangeDue { get; init; }
    public decimal AmountVoucher { get; init; }
    public string Details { get; init; } = "";
}

/// <summary>Tax rate and its amount.</summary>
public sealed class TaxRateAmount
{
    public decimal SstP { get; init; }
    public decimal Sst { get; init; }
}

/// <summary>
/// Reports whether a sale step succeeded. Use the factories so the fields stay consistent. Ok sets
/// Success and the id and leaves Error null. Fail clears Success, forces SaleId to 0 and stores the
/// message, so a failed result never carries a sale id.
/// </summary>
public sealed class Sale2Result
{
    public bool Success { get; init; }
    public int SaleId { get; init; }
    public string? Error { get; init; }

    public static Sale2Result Ok(int saleId) => new() { Success = true, SaleId = saleId };
    public static Sale2Result Fail(string error) => new() { Success = false, SaleId = 0, Error = error };
}

/// <summary>
/// Describes the result of a payment. Sale defaults to a new empty PosSale rather than null, and
/// UploadError is nullable so that "no error" is null.
/// </summary>
public sealed class PaymentOutcome
{
    public int LocalSaleId { get; init; }
    /// <summary>Backend <c>sale_id</c> when <see cref="Synced"/> is true.</summary>
    public int BackendSaleId { get; init; }
    public bool Synced { get; init; }
    public bool SyncPending { get; init; }
    /// <summary>
    /// Because of this default, callers can read Sale fields without a null check even when no sale
    /// data was attached.
    /// </summary>
    public PosSale Sale { get; init; } = new();
    public string? UploadError { get; init; }
}

/// <summary>
/// Holds one staff row. The numeric and boolean fields are read through the Flexible converters
/// from the helpers namespace rather than through default JSON handling.
/// </summary>
public sealed class PosStaff
{
    [JsonPropertyName("person_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PersonId { get; set; }

    [JsonPropertyName("phone_number")]
    public string PhoneNumber { get; set; } = "";

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = "";

    [JsonPropertyName("off_today")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool OffToday { get; set; }

    [JsonPropertyName("gender")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Gender { get; set; }

    /// <summary>
    /// ExistsSchedule defaults to true, so JSON that lacks "exists_schedule" leaves the staff
    /// member marked as having a schedule.
    /// </summary>
    [JsonPropertyName("exists_schedule")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool ExistsSchedule { get; set; } = true;

    [JsonPropertyName("begin_time")]
    public string BeginTime { get; set; } = "";

    [JsonPropertyName("end_time")]
    public string EndTime { get; set; } = "";

    [JsonPropertyName("in_time")]
    public string InTime { get; set; } = "";

    [JsonPropertyName("out_time")]
    public string OutTime { get; set; } = "";

    [JsonPropertyName("break_in_time")]
    public string BreakInTime { get; set; } = "";

    [JsonPropertyName("break_out_time")]
    public string BreakOutTime { get; set; } = "";

    /// <summary>
    /// Salary and the pay fields are double, unlike the decimal money fields on orders and sales.
    /// </summary>
    [JsonPropertyName("salary")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double Salary { get; set; }

    [JsonPropertyName("p_name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("full_name")]
    public string FullName { get; set; } = "";

    [JsonPropertyName("p_phone")]
    public string Phone { get; set; } = "";

    [JsonPropertyName("ic_number")]
    public string IcNumber { get; set; } = "";

    [JsonPropertyName("joined")]
    public string Joined { get; set; } = "";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("bank_info")]
    public string BankInfo { get; set; } = "";

    [JsonPropertyName("job_type")]
    public string JobType { get; set; } = "";

    /// <summary>OT multipliers (null = use defaults).</summary>
    [JsonPropertyName("ot_x_normal")]
    public double? OtXNormal { get; set; }

    [JsonPropertyName("ot_x_weekend")]
    public double? OtXWeekend { get; set; }

    [JsonPropertyName("ot_x_rest_day")]
    public double? OtXRestDay { get; set; }

    [JsonPropertyName("ot_x_holiday")]
    public double? OtXHoliday { get; set; }

    /// <summary>hour_pay used for OT.</summary>
    [JsonPropertyName("hour_pay")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double HourPay { get; set; }

    /// <summary>paid_hours_per_day (0 = global default).</summary>
    [JsonPropertyName("paid_hours_per_day")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double PaidHoursPerDay { get; set; }

    /// <summary>ot_pay_disabled — 1 excludes this staff from payroll OT.</summary>
    [JsonPropertyName("ot_pay_disabled")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int OtPayDisabled { get; set; }

    /// <summary>Flat addon for daily/monthly: 'none'|'hour'|'fixed'.</summary>
    [JsonPropertyName("ot_mode")]
    public string OtMode { get; set; } = "";
}

/// <summary>
/// Holds one table's state. Split, SplitFromTable, SplitFromOrder, SplitFromName and TextColor are
/// marked JsonIgnore, so they live only in memory and are lost on any JSON round trip.
/// </summary>
public sealed class PosTable
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("orderId")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int OrderId { get; set; }

    [JsonPropertyName("guestCount")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int GuestCount { get; set; }

    [JsonPropertyName("adultCount")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int AdultCount { get; set; }

    [JsonPropertyName("childCount")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ChildCount { get; set; }

    [JsonPropertyName("reserved")]
    public string Reserved { get; set; } = "";

    [JsonPropertyName("status")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Status { get; set; }

    [JsonPropertyName("groupId")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int GroupId { get; set; }

    [JsonPropertyName("zoneId")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ZoneId { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    /// <summary>Text colour (not serialized).</summary>
    [JsonIgnore]
    public string TextColor { get; set; } = "";

    /// <summary>Split marker (not serialized).</summary>
    [JsonIgnore]
    public int Split { get; set; }
    [JsonIgnore]
    public int SplitFromTable { get; set; }
    [JsonIgnore]
    public int SplitFromOrder { get; set; }
    /// <summary>Source table name.</summary>
    [JsonIgnore]
    public string SplitFromName { get; set; } = "";

    /// <summary>Table amount due.</summary>
    [JsonPropertyName("amountDue")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double AmountDue { get; set; }

    [JsonPropertyName("created")]
    public string Created { get; set; } = "";

    /// <summary>Current party size for the order at this table.</summary>
    [JsonPropertyName("party_size")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PartySize { get; set; }

    [JsonPropertyName("dailyId")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int DailyId { get; set; }

    /// <summary>
    /// Copies every property one by one into a new instance, including the JsonIgnore split fields
    /// that serialization would drop. All the properties are value types or strings, so the copy
    /// shares nothing mutable with the source. A property added to this class must also be added
    /// here, or clones will silently lose it.
    /// </summary>
    public PosTable Clone() => new()
    {
        Id = Id, Name = Name, OrderId = OrderId, GuestCount = GuestCount,
        AdultCount = AdultCount, ChildCount = ChildCount, Reserved = Reserved,
        Status = Status, GroupId = GroupId, ZoneId = ZoneId,
        DisplayName = DisplayName, TextColor = TextColor,
        Split = Split, SplitFromTable = SplitFromTable, SplitFromOrder = SplitFromOrder, SplitFromName = SplitFromName,
        AmountDue = AmountDue, Created = Created,
        PartySize = PartySize,
        DailyId = DailyId,
    };
}

/// <summary>
/// Holds one staff schedule row. Schedules and Rates are kept as raw strings and are not parsed by
/// this type.
/// </summary>
public sealed class StaffScheduleRow
{
    [JsonPropertyName("person_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PersonId { get; set; }

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = "";

    [JsonPropertyName("start_day")]
    public string StartDay { get; set; } = "";

    [JsonPropertyName("schedules")]
    public string Schedules { get; set; } = "";

    [JsonPropertyName("rates")]
    public string Rates { get; set; } = "";
}
