using System.Globalization;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Services;

/// <summary>
/// Staff attendance clock for the Clock In/Out screen.
///
/// One action = one field set + the matching greeting toast. Everything here is pure logic:
/// picking the next action, stamping it locally and calculating the worked minutes.
/// </summary>
public static class StaffAttendanceClock
{
    public const string InTime = "in_time";
    public const string OutTime = "out_time";
    public const string BreakIn = "break_in_time";
    public const string BreakOut = "break_out_time";

    /// <summary>
    /// The next action the row's button should take, given what it already has — the same
    /// branches the row's button visibility shows, so the button and the tap agree.
    /// A row with no action returns an empty string.
    /// </summary>
    public static string NextField(StaffCardViewModel row) =>
        !row.HasIn ? InTime :
        row.ShowBreakStart ? BreakIn :
        row.ShowBreakEnd ? BreakOut :
        row.ShowLeave ? OutTime :
        "";

    /// <summary>Stamp the action's field locally; starting a break clears the previous break end.</summary>
    public static void Stamp(PosStaff staff, string field, DateTime now)
    {
        // Minute precision; seconds are dropped, so stamps within the same minute are equal.
        var stamp = now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        if (field == InTime) staff.InTime = stamp;
        else if (field == BreakIn)
        {
            staff.BreakInTime = stamp;
            // Clearing the break end makes the row show "end break" again for the new break.
            staff.BreakOutTime = "";
        }
        else if (field == BreakOut) staff.BreakOutTime = stamp;
        else if (field == OutTime) staff.OutTime = stamp;
    }

    /// <summary>
    /// Worked, break and net minutes plus overtime above the 7.5h (or 12h) threshold, floored to
    /// whole 10 minutes. Part-time staff get no overtime. Raw minutes are left unrounded.
    /// </summary>
    public static StaffTimeCalc BuildCalc(PosStaff staff, DateTime now)
    {
        var inTime = Parse(staff.InTime);
        var outTime = Parse(staff.OutTime);
        var breakStart = Parse(staff.BreakInTime);
        var breakEnd = Parse(staff.BreakOutTime);
        // A missing time or an end not after its start counts as 0 minutes, so an open shift
        // reports 0 worked.
        var working = Minutes(inTime, outTime);
        var brk = Minutes(breakStart, breakEnd);
        var partTime = string.Equals(staff.JobType, "P", StringComparison.OrdinalIgnoreCase);
        var twelveHour = string.Equals(staff.OtMode, "12H", StringComparison.OrdinalIgnoreCase);
        // Thresholds are 720 or 450 minutes; anything other than "12H" uses 450.
        var threshold = twelveHour ? 12 * 60 : (int)Math.Round(7.5 * 60);
        var net = Math.Max(0, working - brk);
        // Overtime is floored to 10 minutes, e.g. net 487 over 450 gives 37, recorded as 30.
        var over = !partTime && net > threshold ? (net - threshold) / 10 * 10 : 0;
        return new StaffTimeCalc
        {
            CalcVer = "pos_v2",
            RawWorkingMinutes = working,
            RawBreakMinutes = brk,
            InTimeRounded = staff.InTime ?? "",
            OutTimeRounded = staff.OutTime ?? "",
            BreakInTimeRounded = staff.BreakInTime ?? "",
            BreakOutTimeRounded = staff.BreakOutTime ?? "",
            WorkingMinutes = working,
            BreakMinutes = brk,
            WorkNetMinutes = net,
            CalcMode = twelveHour ? "12h" : "7.5h",
            ThresholdMinutes = threshold,
            OverworkMinutes = over,
            OtStartTime = "",
            UsedAutoBreak = 0,
            NoBreakWorked = 0,
            UpdatedAt = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>The greeting toast for the action just taken.</summary>
    public static string Toast(string field, string name) => field switch
    {
        InTime => "Have a nice day " + name + "!",
        OutTime => "Good bye " + name + "!",
        BreakIn => "Take a rest " + name + "!",
        BreakOut => "Let's start work " + name + "!",
        _ => "Attendance saved",
    };

    // Parse accepts both "yyyy-MM-dd HH:mm" and "yyyy-MM-dd HH:mm:ss", falling back to the current culture.
    private static DateTime? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The invariant culture is tried first so stored stamps parse the same on any machine
        // locale.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var parsed) || DateTime.TryParse(value, out parsed)
            ? parsed : null;
    }

    private static int Minutes(DateTime? start, DateTime? end) =>
        start is null || end is null || end <= start ? 0 : (int)(end.Value - start.Value).TotalMinutes;
}
