/*
 * Holds the application's settings form as one mutable object that is read from and written to
 * JSON, each property bound to a fixed key by JsonPropertyName. Most bool and int properties are
 * converted through FlexibleBoolConverter or FlexibleIntConverter rather than the serializer's
 * built-in handling. Property initializers act as the defaults: System.Text.Json builds the object
 * with the parameterless constructor, so a key missing from the JSON leaves the initializer value
 * in place. CloneOf and CopyFrom both copy by serializing and deserializing with
 * JsonOptions.Default, so only JSON-visible state is carried over. EnsureModalDefaults is meant to
 * run after deserializing; it replaces nulls, out-of-range values and unknown mode strings with
 * the same defaults the initializers use.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PellaVex.Helpers;
using PellaVex.Services;

namespace PellaVex.Models;

/// <summary>
/// แบบฟอร์ม «ตั้งค่า» ในแอพ — สมาชิกชื่อตรงกับคีย์ camelCase ใน JSON
/// </summary>
public sealed class SystemOption
{
    // ─── payment & features ───
    [JsonPropertyName("useQRMenu")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseQrMenu { get; set; } = true;

    /// <summary>
    /// Properties without an initializer take the type default when their key is absent, so this
    /// one and the other bare bools start as false. The ones initialized to true stay true unless
    /// the JSON says otherwise.
    /// </summary>
    [JsonPropertyName("usePreOrder")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UsePreOrder { get; set; }

    [JsonPropertyName("useTable")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseTable { get; set; } = true;

    [JsonPropertyName("useQueue")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseQueue { get; set; } = true;

    [JsonPropertyName("useReserve")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseReserve { get; set; } = true;

    [JsonPropertyName("useDelivery")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseDelivery { get; set; }

    [JsonPropertyName("useOutstanding")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseOutstanding { get; set; }

    [JsonPropertyName("takeoutWithServiceCharge")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool TakeoutWithServiceCharge { get; set; }

    [JsonPropertyName("usePartySize")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UsePartySize { get; set; }

    [JsonPropertyName("useQRPrint")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseQrPrint { get; set; }

    [JsonPropertyName("useTableTimeLimit")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseTableTimeLimit { get; set; }

    /// <summary>
    /// None of the table-time integers has an initializer, so each is 0 when its key is missing. No
    /// code here clamps or checks them, so 0 and negative values pass through unchanged.
    /// </summary>
    [JsonPropertyName("tableTimeDefaultMinutes")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TableTimeDefaultMinutes { get; set; }

    [JsonPropertyName("tableTimeWeekdayLunch")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TableTimeWeekdayLunch { get; set; }

    [JsonPropertyName("tableTimeWeekdayDinner")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TableTimeWeekdayDinner { get; set; }

    [JsonPropertyName("tableTimeWeekendLunch")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TableTimeWeekendLunch { get; set; }

    [JsonPropertyName("tableTimeWeekendDinner")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TableTimeWeekendDinner { get; set; }

    /// <summary>
    /// This is an integer code with no range check here, and it defaults to 0. Any meaning attached
    /// to each value lives in the code that reads it.
    /// </summary>
    [JsonPropertyName("layoutMode")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int LayoutMode { get; set; }

    /// <summary>
    /// This property has no initializer and no converter. When the key is absent or the JSON value
    /// is null it stays null, and EnsureModalDefaults does not fill it, so readers must allow for
    /// null.
    /// </summary>
    [JsonPropertyName("tableTimeDisplay")]
    public string TableTimeDisplay { get; set; }

    [JsonPropertyName("windowMode")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int WindowMode { get; set; }

    [JsonPropertyName("posScreenLayout")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PosScreenLayout { get; set; }

    [JsonPropertyName("showSalePrice")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool ShowSalePrice { get; set; } = true;

    [JsonPropertyName("menuWithImage")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool MenuWithImage { get; set; } = true;

    [JsonPropertyName("menuWithAddon")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool MenuWithAddon { get; set; } = true;

    [JsonPropertyName("useMenuOrder")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseMenuOrder { get; set; } = true;

    [JsonPropertyName("useCustomerReceipt")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseCustomerReceipt { get; set; } = true;

    /// <summary>
    /// The JSON key strings here and on the next property must stay exactly as written, spelling
    /// included. Changing them would stop existing saved settings from binding, and those
    /// properties would fall back to true.
    /// </summary>
    [JsonPropertyName("showAmountDueInCustomerOrderRecipt")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool ShowAmountDueInCustomerOrderRecipt { get; set; } = true;

    [JsonPropertyName("showChangedOnlyInCustomerOrderRecipt")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool ShowChangedOnlyInCustomerOrderRecipt { get; set; } = true;

    // ─── printing ───
    [JsonPropertyName("print2TimesBar")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Print2TimesBar { get; set; }

    [JsonPropertyName("print2TimesCardReceipt")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Print2TimesCardReceipt { get; set; }

    [JsonPropertyName("print2TimesEcashReceipt")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Print2TimesEcashReceipt { get; set; }

    [JsonPropertyName("printTakeoutOrder")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool PrintTakeoutOrder { get; set; }

    [JsonPropertyName("kitchenSlipPerItem")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool KitchenSlipPerItem { get; set; }

    [JsonPropertyName("kitchenSlipPerQty")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool KitchenSlipPerQty { get; set; }

    [JsonPropertyName("printItemLineGap")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool PrintItemLineGap { get; set; } = true;

    /// <summary>printer | smooth (ฟ้อนท์สำหรับใบพิมพ์)</summary>
    [JsonPropertyName("printFont")]
    public string PrintFont { get; set; } = "printer";

    /// <summary>
    /// This path and the other image-path strings start empty. EnsureModalDefaults turns a JSON
    /// null back into an empty string, so code that runs after it can test for empty without
    /// checking for null.
    /// </summary>
    [JsonPropertyName("logoFilename")]
    public string LogoFilename { get; set; } = "";

    /// <summary>เส้นทางโลโก้ใบเสร็จ (ไฟล์รูป)</summary>
    [JsonPropertyName("logoImagePath")]
    public string LogoImagePath { get; set; } = "";

    /// <summary>เส้นทางรูปแสดงหลังจบบิล (หน้าจอลูกค้า Customer Display)</summary>
    [JsonPropertyName("customerDisplayImagePath")]
    public string CustomerDisplayImagePath { get; set; } = "";

    /// <summary>
    /// The width and height default to 128 when their keys are absent. Nothing here limits their
    /// range.
    /// </summary>
    [JsonPropertyName("logoWidth")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int LogoWidth { get; set; } = 128;

    [JsonPropertyName("logoHeight")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int LogoHeight { get; set; } = 128;

    [JsonPropertyName("largeFontAtKitchen")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool LargeFontAtKitchen { get; set; } = true;

    [JsonPropertyName("kitchenSlipExtraLargeFont")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool KitchenSlipExtraLargeFont { get; set; } = true;

    /// <summary>
    /// This is a nullable bool with no converter. Null means the key was absent or explicitly null,
    /// which a reader can tell apart from false. Its value is parsed by the serializer's default
    /// handling.
    /// </summary>
    [JsonPropertyName("barSlipPerItem")]
    public bool? BarSlipPerItem { get; set; }

    [JsonPropertyName("companyName")]
    public string CompanyName { get; set; } = "";

    [JsonPropertyName("orderSlipFooter")]
    public string OrderSlipFooter { get; set; } = "";

    [JsonPropertyName("receiptFooter")]
    public string ReceiptFooter { get; set; } = "";

    [JsonPropertyName("tableTimeNotice")]
    public string TableTimeNotice { get; set; } = "";

    // ─── cash drawer ───
    [JsonPropertyName("cashDrawerWithPassword")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool CashDrawerWithPassword { get; set; } = true;

    // ─── miscellaneous ───
    [JsonPropertyName("supportKorean")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool SupportKorean { get; set; }

    /// <summary>
    /// EnsureModalDefaults replaces any value below 10 with 30. For example, 0 or 5 becomes 30,
    /// while 10 and anything above it is kept.
    /// </summary>
    [JsonPropertyName("lanKeepAliveIntervalSec")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int LanKeepAliveIntervalSec { get; set; } = 30;

    [JsonPropertyName("showReceiptQr")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool ShowReceiptQr { get; set; }

    [JsonPropertyName("staffSaleTracking")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffSaleTracking { get; set; }

    [JsonPropertyName("orderSlipFirstOrderOnly")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool OrderSlipFirstOrderOnly { get; set; }

    /// <summary>
    /// When this is null, the property is left out of the serialized JSON. After a CloneOf or
    /// CopyFrom round trip, a null source therefore still gives null, and the object is null
    /// whenever the key is missing on read.
    /// </summary>
    [JsonPropertyName("orderSlipByZone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrderSlipByZoneSetting? OrderSlipByZone { get; set; }

    [JsonPropertyName("printSkipMove")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool PrintSkipMove { get; set; }

    [JsonPropertyName("useCashCardPayment")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseCashCardPayment { get; set; }

    [JsonPropertyName("useVoucherPayment")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseVoucherPayment { get; set; }

    [JsonPropertyName("usePrepaid")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UsePrepaid { get; set; }

    [JsonPropertyName("useEInvoice")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseEInvoice { get; set; }

    [JsonPropertyName("usePassword")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UsePassword { get; set; }

    [JsonPropertyName("useNoCoin")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseNoCoin { get; set; }

    [JsonPropertyName("cancelWithMessage")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool CancelWithMessage { get; set; }

    [JsonPropertyName("showDeadlineExpense")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool ShowDeadlineExpense { get; set; }

    [JsonPropertyName("printLess80mm")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool PrintLess80mm { get; set; }

    [JsonPropertyName("printShowAllReOrder")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool PrintShowAllReOrder { get; set; }

    [JsonPropertyName("useMenuItemSwap")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseMenuItemSwap { get; set; }

    [JsonPropertyName("deliveryPrintout")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool DeliveryPrintout { get; set; } = true;

    [JsonPropertyName("dailyPrintout")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool DailyPrintout { get; set; } = true;

    /// <summary>
    /// This and the next booking property are integers read through the int converter, not flags.
    /// They default to 0.
    /// </summary>
    [JsonPropertyName("bookingDeliveryQrPrint")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int BookingDeliveryQrPrint { get; set; }

    [JsonPropertyName("bookingQrPrint")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int BookingQrPrint { get; set; }

    [JsonPropertyName("useFaceRecognition")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseFaceRecognition { get; set; }

    [JsonPropertyName("useFaceRecognitionBreak")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseFaceRecognitionBreak { get; set; }

    [JsonPropertyName("useTableOrder")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseTableOrder { get; set; }

    [JsonPropertyName("autoQROrder")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool AutoQrOrder { get; set; }

    [JsonPropertyName("useCalendarSwipe")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool UseCalendarSwipe { get; set; } = true;

    [JsonPropertyName("cashless")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Cashless { get; set; }

    /// <summary>
    /// Only the initializer and EnsureModalDefaults guarantee a non-null path and data URL. Neither
    /// value is validated here.
    /// </summary>
    [JsonPropertyName("paymentQrImagePath")]
    public string PaymentQrImagePath { get; set; } = "";

    /// <summary>ข้อมูลรูป QR รับเงิน (data:image/...;base64,...)</summary>
    [JsonPropertyName("paymentQrImageDataUrl")]
    public string PaymentQrImageDataUrl { get; set; } = "";

    // ─── staff payroll & attendance ───
    [JsonPropertyName("staffPayrollEnabled")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffPayrollEnabled { get; set; } = true;

    [JsonPropertyName("staffRoundingEnabled")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffRoundingEnabled { get; set; } = true;

    /// <summary>
    /// EnsureModalDefaults restricts this field and its out and break counterparts to NONE, FLOOR,
    /// CEIL or NEAREST. Any other text falls back to this property's default.
    /// </summary>
    [JsonPropertyName("staffInRoundMode")]
    public string StaffInRoundMode { get; set; } = "FLOOR";

    [JsonPropertyName("staffInRoundUnit")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffInRoundUnit { get; set; } = 15;

    [JsonPropertyName("staffInGraceMin")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffInGraceMin { get; set; } = 7;

    [JsonPropertyName("staffOutRoundMode")]
    public string StaffOutRoundMode { get; set; } = "FLOOR";

    [JsonPropertyName("staffOutRoundUnit")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffOutRoundUnit { get; set; } = 15;

    [JsonPropertyName("staffBreakRoundMode")]
    public string StaffBreakRoundMode { get; set; } = "NEAREST";

    [JsonPropertyName("staffBreakRoundUnit")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffBreakRoundUnit { get; set; } = 5;

    [JsonPropertyName("staffClampInToSchedule")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffClampInToSchedule { get; set; } = true;

    [JsonPropertyName("staffClampOutToSchedule")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffClampOutToSchedule { get; set; } = true;

    [JsonPropertyName("staffOutEarlyGraceMin")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffOutEarlyGraceMin { get; set; } = 30;

    [JsonPropertyName("staffOutGraceMin")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffOutGraceMin { get; set; }

    [JsonPropertyName("staffAutoBreakEnabled")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffAutoBreakEnabled { get; set; } = true;

    [JsonPropertyName("staffDefaultBreakMinutes")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffDefaultBreakMinutes { get; set; } = 60;

    [JsonPropertyName("staffAllowNoBreak")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffAllowNoBreak { get; set; } = true;

    /// <summary>
    /// The double-valued settings have no converter attribute, so they are read with the
    /// serializer's default number handling under JsonOptions.Default.
    /// </summary>
    [JsonPropertyName("staffOtMultiplier")]
    public double StaffOtMultiplier { get; set; } = 1.5;

    /// <summary>
    /// The OT multiplier keys use snake_case, unlike every other key in the class. They must stay
    /// as written to match the stored JSON.
    /// </summary>
    [JsonPropertyName("ot_x_normal")]
    public double OtXNormal { get; set; } = 1.5;

    [JsonPropertyName("ot_x_weekend")]
    public double OtXWeekend { get; set; } = 1.5;

    [JsonPropertyName("ot_x_rest_day")]
    public double OtXRestDay { get; set; } = 1.5;

    /// <summary>
    /// The holiday multiplier defaults to 3.0, while the other three per-day-type multipliers
    /// default to 1.5.
    /// </summary>
    [JsonPropertyName("ot_x_holiday")]
    public double OtXHoliday { get; set; } = 3.0;

    [JsonPropertyName("staffLateFineAfterMin")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int StaffLateFineAfterMin { get; set; } = 1;

    /// <summary>
    /// The fine amount defaults to 10 and the trigger threshold to 1 minute. The enabled flag after
    /// them defaults to false.
    /// </summary>
    [JsonPropertyName("staffLateFineAmount")]
    public double StaffLateFineAmount { get; set; } = 10;

    [JsonPropertyName("staffLateFineEnabled")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool StaffLateFineEnabled { get; set; }

    /// <summary>
    /// Dates are kept as plain strings with no parsing or format check here. A JSON null is turned
    /// back into an empty list by EnsureModalDefaults.
    /// </summary>
    [JsonPropertyName("holidayDates")]
    public List<string> HolidayDates { get; set; } = [];

    /// <summary>
    /// An empty list does not survive EnsureModalDefaults: it is replaced with
    /// TableOrderCallRequest.CreateDefaults(). Clearing every entry therefore brings the default
    /// set back on the next normalize.
    /// </summary>
    [JsonPropertyName("tableOrderCallRequests")]
    public List<TableOrderCallRequest> TableOrderCallRequests { get; set; } = [];

    /// <summary>
    /// This starts as a new EinvoiceSupplier. A JSON null is replaced by a new instance in
    /// EnsureModalDefaults.
    /// </summary>
    [JsonPropertyName("supplierInfo")]
    public EinvoiceSupplier SupplierInfo { get; set; } = new();

    /// <summary>SystemOption ใหม่ที่เริ่มจากค่า default ทั้งหมด</summary>
    public static SystemOption CreateDefault() => new();

    /// <summary>Clone แบบ deep copy ผ่าน JSON roundtrip (รวม sub-object เช่น supplierInfo, tableOrderCallRequests)</summary>
    public static SystemOption CloneOf(SystemOption source) =>
        System.Text.Json.JsonSerializer.Deserialize<SystemOption>(
            System.Text.Json.JsonSerializer.Serialize(source, JsonOptions.Default),
            JsonOptions.Default) ?? CreateDefault();

    /// <summary>คัดลอกค่าทุก field จาก <paramref name="source"/> เข้าตัวนี้ — ใช้เวลา modal OK แล้วล้มเหลวต้อง rollback (เพราะ options ใน running session ถูก mutate)</summary>
    public void CopyFrom(SystemOption source)
    {
        // A null source throws immediately, so the object is never partly overwritten.
        ArgumentNullException.ThrowIfNull(source);
        // The round trip produces an independent snapshot: its lists and SupplierInfo are new
        // objects built by the deserializer. The source can keep being edited without affecting
        // the values copied in below.
        var snapshot = System.Text.Json.JsonSerializer.Deserialize<SystemOption>(
            System.Text.Json.JsonSerializer.Serialize(source, JsonOptions.Default),
            JsonOptions.Default);
        // If deserialization yields null, the method returns and leaves every current value as it
        // was.
        if (snapshot == null) return;
        // Reflection visits every public instance property, so new properties are copied without
        // changes here. The value copied is whatever came through JSON; a property that does not
        // survive the round trip arrives as its default or null.
        foreach (var prop in typeof(SystemOption).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Properties without a setter are skipped, so GetValue/SetValue only runs on
            // properties that can be assigned.
            if (!prop.CanWrite) continue;
            // The snapshot's references are assigned directly, so this instance takes over the
            // snapshot's lists and SupplierInfo. Nothing else holds them.
            prop.SetValue(this, prop.GetValue(snapshot));
        }
    }

    /// <summary>เติมค่าว่าง/null หลัง JSON deserialize</summary>
    public void EnsureModalDefaults()
    {
        // The test also catches 0 and negative values. For example, -1 becomes 30.
        if (LanKeepAliveIntervalSec < 10) LanKeepAliveIntervalSec = 30;
        // The comparison is case-sensitive, so "Smooth" or "" is reset to "printer".
        if (PrintFont != "printer" && PrintFont != "smooth") PrintFont = "printer";
        // The null check has to come first so that the Count check below cannot dereference null.
        // A null list becomes empty and is then replaced by the defaults.
        TableOrderCallRequests ??= [];
        if (TableOrderCallRequests.Count == 0)
            TableOrderCallRequests = TableOrderCallRequest.CreateDefaults();
        SupplierInfo ??= new EinvoiceSupplier();
        HolidayDates ??= [];
        PaymentQrImagePath ??= "";
        PaymentQrImageDataUrl ??= "";
        LogoFilename ??= "";
        LogoImagePath ??= "";
        CustomerDisplayImagePath ??= "";
        // NormalizeRoundMode is called with each property's own initializer default as the
        // fallback. For example, "round" in the break mode becomes "NEAREST", and in the in mode
        // it becomes "FLOOR".
        StaffInRoundMode = NormalizeRoundMode(StaffInRoundMode, "FLOOR");
        StaffOutRoundMode = NormalizeRoundMode(StaffOutRoundMode, "FLOOR");
        StaffBreakRoundMode = NormalizeRoundMode(StaffBreakRoundMode, "NEAREST");
    }

    /// <summary>
    /// The match is exact and case-sensitive, and null never matches. For example, "floor" or null
    /// returns the fallback, while "CEIL" is returned unchanged.
    /// </summary>
    private static string NormalizeRoundMode(string? value, string fallback) =>
        value is "NONE" or "FLOOR" or "CEIL" or "NEAREST" ? value : fallback;
}
