using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>One staff row ready for display.</summary>
public sealed class StaffCardViewModel : ViewModelBase
{
    public StaffCardViewModel(PosStaff staff, string businessDay, bool allowBreak = false)
    {
        Staff = staff;
        AssignToday(staff, businessDay);
        Name = string.IsNullOrWhiteSpace(staff.FirstName) ? "#" + staff.PersonId : staff.FirstName;
        HasSchedule = staff.ExistsSchedule;
        ShowOffToday = !staff.ExistsSchedule && staff.OffToday;
        ShowNoSchedule = !staff.ExistsSchedule && !staff.OffToday;

        ScheduleText = HasSchedule && !string.IsNullOrWhiteSpace(staff.BeginTime)
            && !string.IsNullOrWhiteSpace(staff.EndTime) ? staff.BeginTime + " – " + staff.EndTime : "";

        HasIn = !string.IsNullOrWhiteSpace(staff.InTime);
        HasOut = !string.IsNullOrWhiteSpace(staff.OutTime);
        HasBreakIn = !string.IsNullOrWhiteSpace(staff.BreakInTime);
        HasBreakOut = !string.IsNullOrWhiteSpace(staff.BreakOutTime);
        InText = FormatHm(staff.InTime);
        OutText = FormatHm(staff.OutTime);
        BreakInText = FormatHm(staff.BreakInTime);
        BreakOutText = FormatHm(staff.BreakOutTime);

        // The empty state shows "Just arrived"; it disappears once clocked in.
        ShowEmptyLog = !HasIn;
        ShowJustArrived = !HasIn;
        ShowBreakStart = HasIn && !HasOut && !HasBreakIn && allowBreak;
        ShowBreakEnd = HasBreakIn && !HasOut && !HasBreakOut && allowBreak;
        ShowLeave = HasIn && !HasOut && (!allowBreak || HasBreakOut);
        ActionEnabled = HasSchedule;
    }

    public PosStaff Staff { get; }
    public string Name { get; }
    public bool HasSchedule { get; }
    public bool ShowNoSchedule { get; }
    public bool ShowOffToday { get; }
    public string ScheduleText { get; }

    /// <summary>Did this staff clock in today.</summary>
    public bool HasIn { get; }
    public bool HasOut { get; }
    public bool HasBreakIn { get; }
    public bool HasBreakOut { get; }
    public string InText { get; }
    public string OutText { get; }
    public string BreakInText { get; }
    public string BreakOutText { get; }
    public bool ShowEmptyLog { get; }
    public bool ShowJustArrived { get; }
    public bool ShowBreakStart { get; }
    public bool ShowBreakEnd { get; }
    public bool ShowLeave { get; }
    public bool ActionEnabled { get; }

    // Clears the attendance times when the clock-in does not belong to the given business day.
    private static void AssignToday(PosStaff staff, string businessDay)
    {
        if (string.IsNullOrWhiteSpace(staff.InTime) || staff.InTime.Length < 10 ||
            staff.InTime.Substring(0, 10) != businessDay)
        {
            staff.InTime = ""; staff.BreakInTime = ""; staff.BreakOutTime = ""; staff.OutTime = "";
        }
    }

    // Shows the time part of a timestamp as HH:mm; falls back to the raw text when it cannot be parsed.
    private static string FormatHm(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt)
            || DateTime.TryParse(value, out dt))
            return dt.ToString("HH:mm", CultureInfo.InvariantCulture);
        return value.Length >= 16 ? value.Substring(11, 5) : value;
    }
}
