/*
 * Integer and string constants shared across the POS: tab indices, client-to-server and
 * server-to-client packet codes, service, sale, table and order states, place ids, slip and
 * sequence types, discount names and kinds, window modes, printer connections, ticket kinds and
 * category attributes. Callers work with the raw values, so each constant's value, not its name,
 * is what matters.
 */
namespace PellaVex.Models;

/// <summary>POS tab constants</summary>
public static class EnumTab
{
    /// <summary>
    /// Tab indices run from 0 to 6 in this order.
    /// </summary>
    public const int Table = 0;
    public const int Takeout = 1;
    public const int Queue = 2;
    public const int Reservation = 3;
    public const int PreOrder = 4;
    public const int Outstanding = 5;
    public const int Delivery = 6;
}

/// <summary>POS → server packet codes</summary>
public static class EnumCSPacket
{
    /// <summary>
    /// Codes the POS sends use the 100 range, with 400 for the e-wallet QR and 2010 to 2013 for
    /// queue traffic.
    /// </summary>
    public const int SyncTable = 100;
    public const int Startup = 101;
    public const int Cooked = 102;
    public const int CancelTable = 103;
    public const int OnlineOrder = 104;
    public const int Preorder = 105;
    public const int SystemError = 106;
    public const int StartupTablePos = 107;
    public const int Call = 108;
    public const int ApplyOrderOps = 109;
    public const int EWalletQr = 400;
    public const int StartupQueue = 2010;
    public const int RequestQueueList = 2011;
    public const int CallNext = 2012;
    public const int UpdateQueueStatus = 2013;
}

/// <summary>Server → POS packet codes</summary>
public static class EnumSCPacket
{
    /// <summary>
    /// Codes the POS receives use the 200 range, with queue messages at 3010 to 3012.
    /// </summary>
    public const int SyncTables = 200;
    public const int SyncTable = 201;
    public const int ResetTable = 202;
    public const int SyncOrder = 203;
    public const int SyncOrders = 204;
    public const int DeleteOrder = 205;
    public const int Cooked = 206;
    public const int UpdateMenus = 207;
    public const int OnlineOrder = 208;
    public const int UpdateSystemOption = 209;
    public const int Preorder = 210;
    public const int SystemError = 211;
    public const int StartupTablePos = 212;
    public const int RecommendationCache = 213;
    public const int KitchenPrintBackup = 214;
    public const int TableOccupied = 215;
    public const int OrderOpsAck = 216;
    public const int QueueList = 3010;
    public const int QueueEvent = 3011;
    public const int QueueAck = 3012;
}

public static class EnumServiceType
{
    /// <summary>
    /// Service types are short string codes rather than integers.
    /// </summary>
    public const string Restaurant = "R";
    public const string Mart = "M";
    public const string ChickenPlus = "CP";
}

public static class EnumMenuGroup
{
    public const string Restaurant = "R";
    public const string ChickenPlus = "CP";
}

public static class EnumSaleStatus
{
    /// <summary>
    /// Sale status 0 is Complete, which is also the default for an unset int.
    /// </summary>
    public const int Complete = 0;
    public const int Suspend = 1;
    public const int Cancel = 2;
}

public static class EnumTableStatus
{
    /// <summary>
    /// Table status also carries Booking, Paid and Completed, beyond the order states below.
    /// </summary>
    public const int None = 0;
    public const int Ordered = 1;
    public const int Cooked = 2;
    public const int Booking = 3;
    public const int Paid = 4;
    public const int Completed = 5;
}

public static class EnumOrderStatus
{
    public const int None = 0;
    public const int Ordered = 1;
    public const int Done = 2;
}

public static class EnumLayout
{
    public const int Sequence = 0;
    public const int Custom = 1;
}

public static class EnumPlaceId
{
    /// <summary>
    /// None is 0, so an unset place id reads as None.
    /// </summary>
    public const int None = 0;
    public const int Cashier = 1;
    public const int Server = 2;
    public const int Kitchen = 3;
    public const int Bar = 4;
    public const int Kitchen2 = 5;
    public const int Rice = 6;
    public const int TableServer = 7;
    public const int Queue = 8;
    public const int ExtraOrderSlip = 9;
}

/// <summary>SLIP line SlipType</summary>
public static class EnumSlipType
{
    /// <summary>
    /// Slip types are upper-case strings, unlike the lower-case sequence types below.
    /// </summary>
    public const string New = "NEW";
    public const string Add = "ADD";
    public const string Cancel = "CANCEL";
    public const string Move = "MOVE";
}

/// <summary>DailySequence Sequence.Type</summary>
public static class EnumDailySequenceType
{
    /// <summary>
    /// Sequence types are case-sensitive strings; note the camel-case takeoutQr.
    /// </summary>
    public const string Order = "order";
    public const string Takeout = "takeout";
    public const string TakeoutQr = "takeoutQr";
    public const string Delivery = "delivery";
    public const string Queue = "queue";
    public const string Preorder = "preorder";
    public const string Outstanding = "outstanding";
}

public static class EnumDiscountName
{
    public const string Reduced = "Reduced";
    public const string Membership = "Membership";
    /// <summary>
    /// The Mileage constant's value is RewardsPoints, so text comparisons must use the value and
    /// not the member name.
    /// </summary>
    public const string Mileage = "RewardsPoints";
    public const string Voucher = "Voucher";
    public const string Redeem = "Redeem";
}

public static class EnumDiscountType
{
    /// <summary>
    /// Discount types are the strings "0" and "1", not integers.
    /// </summary>
    public const string Percent = "0";
    public const string Cash = "1";
}

public static class EnumWindowMode
{
    /// <summary>
    /// Full is 0, so an unset window mode means full screen.
    /// </summary>
    public const int Full = 0;
    public const int Windowed = 1;
}

public static class PrinterConnection
{
    public const string Lan = "lan";
    public const string Usb = "usb";
}

public static class TicketKind
{
    /// <summary>
    /// Ticket kinds reuse the lower-case strings of the matching daily sequence types.
    /// </summary>
    public const string Takeout = "takeout";
    public const string Outstanding = "outstanding";
    public const string Delivery = "delivery";
    public const string Queue = "queue";
    public const string PreOrder = "preorder";
}

public static class EnumCategoryAttr
{
    /// <summary>
    /// Category attribute keys are camel-case strings such as needsAddons.
    /// </summary>
    public const string NeedsAddons = "needsAddons";
    public const string Drinks = "drinks";
    public const string Addon = "addon";
}
