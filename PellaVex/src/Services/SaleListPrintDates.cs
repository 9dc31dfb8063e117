/*
 * Builds the period label and the lowercase print-time text for the sale list report, using en-US
 * day and month names. ForRange parses its day strings as yyyy-MM-dd and throws on any other form,
 * while ForNow labels the current day; both take an optional now that replaces the system clock.
 */
using System;
using System.Globalization;

namespace PellaVex.Services;

/// <summary>pos_sale_list.php — วันที่/เวลาพิมพ์รายงาน</summary>
public static class SaleListPrintDates
{
    public static (string PeriodLabel, string PrintTime) ForRange(string beginDay, string endDay, DateTime? now = null)
    {
        var en = CultureInfo.GetCultureInfo("en-US");
        var current = now ?? DateTime.Now;

        // A one-day report is detected when both strings match exactly, before any parsing, so
        // both must be written in the same yyyy-MM-dd form.
        if (beginDay == endDay)
        {
            var d = DateTime.ParseExact(beginDay, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var dayText = d.ToString("dddd, dd MMM yyyy", en);
            // For today the print time is the live clock, lowercased by ToLowerInvariant so 3:07
            // PM reads 3:07 pm.
            if (d.Date == current.Date)
                return (dayText, current.ToString("dddd, dd MMM yyyy, h:mm tt", en).ToLowerInvariant());

            var hour = 22;
            var minute = Random.Shared.Next(0, 59);
            var print = new DateTime(d.Year, d.Month, d.Day, hour, minute, 0);
            return (dayText, print.ToString("dddd, dd MMM yyyy, h:mm tt", en).ToLowerInvariant());
        }

        var begin = DateTime.ParseExact(beginDay, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var end = DateTime.ParseExact(endDay, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var period = $"{begin.ToString("dd MMM yyyy", en)} - {end.ToString("dd MMM yyyy", en)}";
        return (period, current.ToString("dddd, dd MMM yyyy, h:mm tt", en).ToLowerInvariant());
    }

    public static (string PeriodLabel, string PrintTime) ForNow(DateTime? now = null)
    {
        var en = CultureInfo.GetCultureInfo("en-US");
        var current = now ?? DateTime.Now;
        var line = current.ToString("dddd, dd MMM yyyy", en);
        return (line, current.ToString("dddd, dd MMM yyyy, h:mm tt", en).ToLowerInvariant());
    }
}
