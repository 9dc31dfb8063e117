using System;
using System.Collections.Generic;
using System.Globalization;

namespace PellaVex.Services;

/// <summary>
/// Schedule-week codec over Monday-based ISO weeks: index 0 = Monday.
/// </summary>
public static class StaffScheduleCodec
{
    /// <summary>The Monday of the ISO week containing <paramref name="day"/>.</summary>
    public static DateTime IsoMonday(DateTime day)
    {
        var date = day.Date;
        // DayOfWeek has Sunday=0, so adding 6 mod 7 shifts Monday to 0; Sunday becomes 6 and maps
        // back to the previous Monday.
        var offset = ((int)date.DayOfWeek + 6) % 7; // Mon=0 … Sun=6
        return date.AddDays(-offset);
    }

    public static DateTime IsoSunday(DateTime day) => IsoMonday(day).AddDays(6);

    /// <summary>
    /// 04:00 business-date rule: early-morning hours belong to the previous day's shift.
    /// </summary>
    public static DateTime BusinessDate(DateTime now) => now.Hour < 4 ? now.Date.AddDays(-1) : now.Date;

    /// <summary>Formatted date of the cell at <paramref name="index"/> (0..6 from Monday).</summary>
    public static string FormatDay(DateTime monday, int index, string format) =>
        monday.AddDays(index).ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses the wire <c>schedules</c> value ("yyyy-MM-dd,s,e" per day, ';'-separated)
    /// into 7 cell texts — the edit-mode grid model:
    ///   "s ~ e" full time, "OFF", or "" empty (a day with no time).
    /// </summary>
    public static string[] ParseCells(string? schedules)
    {
        var cells = new string[7];
        Array.Fill(cells, "");
        if (string.IsNullOrWhiteSpace(schedules))
        {
            return cells;
        }
        var days = schedules.Split(';');
        // Cells are filled by position, not by the date in each token, so the days must already be
        // in Monday-first order; extras past 7 are ignored.
        for (var i = 0; i < Math.Min(7, days.Length); i++)
        {
            var parts = days[i].Split(',');
            // An "OFF" token is taken as OFF whatever fields follow it.
            if (parts.Length > 1 && parts[1].Trim() == "OFF")
            {
                cells[i] = "OFF";
                continue;
            }
            // A bare date or any other field count leaves the cell empty.
            if (parts.Length == 3)
            {
                cells[i] = parts[1].Trim() + " ~ " + parts[2].Trim();
            }
        }
        return cells;
    }

    /// <summary>
    /// Builds the wire <c>schedules</c> value from 7 cell texts, dated by
    /// <paramref name="monday"/>. "" → bare date (empty = not scheduled); "OFF" →
    /// ",OFF"; a "s ~ e" → "date,s,e"; anything unparseable → bare date (empty).
    /// Always emits all 7 days in order.
    /// </summary>
    public static string BuildSchedules(IReadOnlyList<string> cells, DateTime monday)
    {
        var days = new List<string>(7);
        for (var i = 0; i < 7; i++)
        {
            var date = FormatDay(monday, i, "yyyy-MM-dd");
            var text = (i < cells.Count ? cells[i] ?? "" : "");
            if (text == "OFF")
            {
                days.Add(date + ",OFF");
                continue;
            }
            // Text without exactly one '~' is saved as a bare date, so a half-filled cell becomes
            // unscheduled.
            var times = text.Split('~');
            days.Add(times.Length == 2
                ? date + "," + times[0].Trim() + "," + times[1].Trim()
                : date);
        }
        return string.Join(";", days);
    }

    /// <summary>
    /// Parses the wire <c>rates</c> value ("yyyy-MM-dd,1"/"yyyy-MM-dd,H"/"holiday", one
    /// per day) into 7 holiday flags — the full-day holiday toggle state.
    /// </summary>
    public static bool[] ParseHolidays(string? rates, DateTime monday)
    {
        var flags = new bool[7];
        if (string.IsNullOrWhiteSpace(rates))
        {
            return flags;
        }
        // date → is-holiday; unknown codes read false (absent day = normal day).
        var byDate = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var token in rates.Split(';'))
        {
            var parts = token.Split(',');
            if (parts.Length < 2)
            {
                continue;
            }
            var code = parts[1].Trim().ToUpperInvariant();
            byDate[parts[0].Trim()] = code is "H" or "HOLIDAY";
        }
        for (var i = 0; i < 7; i++)
        {
            // Lookup is by exact date string, so days outside this week's Monday are never
            // matched.
            flags[i] = byDate.TryGetValue(FormatDay(monday, i, "yyyy-MM-dd"), out var holiday) && holiday;
        }
        return flags;
    }

    /// <summary>7 days as "yyyy-MM-dd,H" for holiday cells, "yyyy-MM-dd,1" for plain (";"-joined).</summary>
    public static string BuildRates(IReadOnlyList<bool> holidays, DateTime monday)
    {
        var tokens = new List<string>(7);
        for (var i = 0; i < 7; i++)
        {
            var holiday = i < holidays.Count && holidays[i];
            tokens.Add(FormatDay(monday, i, "yyyy-MM-dd") + (holiday ? ",H" : ",1"));
        }
        return string.Join(";", tokens);
    }

    /// <summary>The schedule time-picker list: "00:00","00:30","01:00","01:30",…,"23:00","23:30".</summary>
    public static IReadOnlyList<string> TimeOptions()
    {
        // Midnight slots are added first so the loop from hour 1 gives 48 entries in time order.
        var options = new List<string> { "00:00", "00:30" };
        for (var hour = 1; hour <= 23; hour++)
        {
            options.Add(hour.ToString("00", CultureInfo.InvariantCulture) + ":00");
            options.Add(hour.ToString("00", CultureInfo.InvariantCulture) + ":30");
        }
        return options;
    }
}
