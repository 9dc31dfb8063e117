using System.Globalization;

namespace PellaVex.Services;

/// <summary>
/// Calendar roll for the business day. A day that trades past midnight keeps its
/// business date until the configured close hour has passed.
/// </summary>
public static class BusinessDay
{
    /// <summary>
    /// The calendar date a new cashup should target: yesterday while the hour is at or
    /// before <paramref name="closeTime"/>, otherwise today. A close time of 0 never rolls
    /// back. Shaped as <c>yyyy-MM-dd</c>, so it compares as a plain string.
    /// </summary>
    public static string GetToday(int closeTime, DateTime? now = null)
    {
        var n = now ?? DateTime.Now;
        // Example: closeTime 2 at 00:30 or 01:30 on the 10th gives the 9th; at 03:00 it gives the 10th.
        var today = n.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A closeTime of 0 or less never rolls back.
        return closeTime > 0 && n.Hour <= closeTime
            ? n.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : today;
    }

    /// <summary>
    /// The <c>created</c> window for the sales from <paramref name="beginDay"/> to
    /// <paramref name="endDay"/>, as <c>yyyy-MM-dd HH:mm:ss</c> text. The start moves to
    /// the open hour on the first day and the end to the last second of the close hour on
    /// the day after the last day, when those hours are set.
    /// </summary>
    public static (string, string) GetSalesCreatedRange(string beginDay, string endDay, int openTime, int closeTime)
    {
        var begin = beginDay + " 00:00:00";
        if (openTime > 0)
        {
            begin = beginDay + " " + openTime.ToString("00", CultureInfo.InvariantCulture) + ":00:00";
        }

        var end = endDay + " 23:59:59";
        if (closeTime > 0)
        {
            // The end moves to the day after endDay. Example: endDay 2024-05-09 and closeTime 2
            // give 2024-05-10 02:59:59, so the whole close hour is inside the window.
            var next = DateTime.ParseExact(endDay, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);
            end = next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + " " + closeTime.ToString("00", CultureInfo.InvariantCulture) + ":59:59";
        }

        return (begin, end);
    }
}
