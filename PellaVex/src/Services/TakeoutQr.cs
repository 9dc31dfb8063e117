namespace PellaVex.Services;

/// <summary>
/// Takeout QR identity: the table number is TableBase + ticket number.
/// </summary>
public static class TakeoutQr
{
    /// <summary>First table number reserved for takeout markers (dine-in ids stay below).</summary>
    public const int TableBase = 9000;

    /// <summary>Table number for ticket <paramref name="ticketNo"/>.</summary>
    public static int TableNo(int ticketNo) => TableBase + (ticketNo < 0 ? 0 : ticketNo);

    public static bool IsTakeoutQrTableNo(int tableNo) => tableNo >= TableBase;

    /// <summary>
    /// Only meaningful when IsTakeoutQrTableNo is true; below the base it gives a negative number.
    /// </summary>
    public static int TicketNo(int tableNo) => tableNo - TableBase;

    /// <summary>
    /// Negative branch ids and ticket numbers are clamped to 0. Example: branch 3 and ticket 12
    /// give t=9012.
    /// </summary>
    public static string Url(int branchId, int ticketNo)
    {
        int t = TableNo(ticketNo);
        int branch = branchId < 0 ? 0 : branchId;
        return $"https://menu.example/Menu/listup?s={branch}&t={t}&lang=en";
    }
}
