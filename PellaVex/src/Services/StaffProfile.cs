/*
 * Holds the staff add/edit form and turns it into save parameters. ForAdd seeds overtime
 * multipliers from the branch options and the paid hours from the OT mode, and FromStaff layers a
 * stored staff record over those same defaults. Hourly pay can be derived from a monthly salary
 * over a 26-day month. ToFields rewrites several properties to their normalised form in place
 * before listing the fields, so the model matches what was sent after a save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class StaffProfile
{
    // ---- add vs edit -------------------------------------------------------------

    public int PersonId { get; set; }
    public string Name { get; set; } = "";        // FirstName / form "Name *"
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string IcNumber { get; set; } = "";
    public int Gender { get; set; }                // 0 male · 1 female
    public string Joined { get; set; } = "";
    public string Role { get; set; } = "Staff";    // "Staff" | "Manager"
    public string BankInfo { get; set; } = "";

    // ---- pay ---------------------------------------------------------------------

    public string JobType { get; set; } = "P";     // F | M | P
    public double Salary { get; set; }
    public double HourPay { get; set; }

    // ---- OT ----------------------------------------------------------------------

    public string OtMode { get; set; } = "7H5";    // 7H5 | 12H
    public double PaidHoursPerDay { get; set; } = 7.5; // 7.5 · 11
    public int OtPayDisabled { get; set; }          // 0 enabled · 1 disabled
    public double OtXNormal { get; set; } = 1.5;
    public double OtXWeekend { get; set; } = 1.5;
    public double OtXRestDay { get; set; } = 1.5;
    public double OtXHoliday { get; set; } = 3.0;

    /// <summary>
    /// Set true only by ApplySalaryHourPay when it derives HourPay from Salary, and set false there
    /// when Salary ≤ 0; a stored HourPay leaves it false.
    /// </summary>
    public bool HourPayAuto { get; set; }

    /// <summary>
    /// Add defaults from the branch OT multipliers in the system options, with the
    /// OT mode's default paid hours.
    /// </summary>
    public static StaffProfile ForAdd(SystemOption options)
    {
        var profile = new StaffProfile();
        // Multipliers come first; paid hours then follow the initial OtMode "7H5", giving 7.5.
        ApplyBranchOt(profile, options);
        profile.PaidHoursPerDay = DefaultPaidHours(profile.OtMode);
        return profile;
    }

    /// <summary>
    /// Edit mapping from the staff data, over the branch defaults so missing fields keep
    /// the branch OT multipliers.
    /// </summary>
    public static StaffProfile FromStaff(PosStaff staff, SystemOption options)
    {
        // Starting from the add defaults means any multiplier the record lacks or holds as ≤ 0
        // keeps the branch value.
        var profile = ForAdd(options);
        profile.PersonId = staff.PersonId;
        // FirstNonEmpty returns the first non-blank value, trimmed, so FirstName wins over Name
        // and PhoneNumber over Phone.
        profile.Name = FirstNonEmpty(staff.FirstName, staff.Name);
        profile.FullName = FirstNonEmpty(staff.FullName);
        profile.Phone = FirstNonEmpty(staff.PhoneNumber, staff.Phone);
        profile.IcNumber = FirstNonEmpty(staff.IcNumber);
        // Any gender value other than 1 is stored as 0.
        profile.Gender = staff.Gender == 1 ? 1 : 0;
        profile.Joined = NormalizeJoined(staff.Joined);
        // A blank role falls back to the literal "Staff".
        profile.Role = FirstNonEmpty(staff.Role, "Staff");
        profile.BankInfo = FirstNonEmpty(staff.BankInfo);
        profile.Salary = staff.Salary;
        profile.HourPay = staff.HourPay;
        profile.JobType = NormJobType(staff.JobType);
        profile.OtMode = NormOtMode(staff.OtMode);
        // Zero / missing hours mean "no value" → the OT mode's default.
        profile.PaidHoursPerDay = staff.PaidHoursPerDay > 0
            ? Round2(staff.PaidHoursPerDay)
            : DefaultPaidHours(profile.OtMode);
        // Any value other than 1 reads as enabled (0).
        profile.OtPayDisabled = staff.OtPayDisabled == 1 ? 1 : 0;
        // The `is > 0` pattern skips both null and non-positive values, leaving the branch
        // multiplier.
        if (staff.OtXNormal is > 0) profile.OtXNormal = staff.OtXNormal.Value;
        if (staff.OtXWeekend is > 0) profile.OtXWeekend = staff.OtXWeekend.Value;
        if (staff.OtXRestDay is > 0) profile.OtXRestDay = staff.OtXRestDay.Value;
        if (staff.OtXHoliday is > 0) profile.OtXHoliday = staff.OtXHoliday.Value;

        // Hourly pay is derived only when a salary exists but no hourly pay is stored; a stored
        // HourPay above 0 is kept untouched.
        if (profile.Salary > 0 && profile.HourPay <= 0)
        {
            ApplySalaryHourPay(profile);
        }

        return profile;
    }

    /// <summary>12H: 11h/day; default 7h30m (7.5).</summary>
    public static double DefaultPaidHours(string otMode) => otMode == "12H" ? 11 : 7.5;

    /// <summary>DailyRate = Salary / 26, 2dp; 0 when Salary ≤ 0.</summary>
    public static double DailyRate(double salary) => salary > 0 ? Round2(salary / 26) : 0;

    /// <summary>Salary &gt; 0 → HourPay = Salary / (26 * PaidHoursPerDay) (2dp; flag true). Else unchanged.</summary>
    public static void ApplySalaryHourPay(StaffProfile profile)
    {
        // Without a salary the flag is cleared and HourPay keeps whatever it held.
        if (profile.Salary <= 0)
        {
            profile.HourPayAuto = false;
            return;
        }

        // Paid hours per month: 26 days × 7.5 h = 195, so Salary 1950
        // gives HourPay 10.
        var paidHoursPerMonth = 26 * (profile.PaidHoursPerDay > 0 ? profile.PaidHoursPerDay : DefaultPaidHours(profile.OtMode));
        if (paidHoursPerMonth <= 0)
        {
            return;
        }

        // In 12H mode with 11 paid hours, Salary 2860 over 26 × 11 = 286 hours gives HourPay 10.
        profile.HourPay = Round2(profile.Salary / paidHoursPerMonth);
        profile.HourPayAuto = true;
    }

    /// <summary>Default P; else F/M/P.</summary>
    public static string NormJobType(string? value)
    {
        // Null reads as "", so it becomes "P"; " f " becomes "F".
        var normalized = (value ?? "").Trim().ToUpperInvariant();
        return normalized is "F" or "M" ? normalized : "P";
    }

    /// <summary>
    /// Matched case-insensitively after trimming; every other value, null included, becomes "7H5".
    /// </summary>
    public static string NormOtMode(string? value) =>
        string.Equals((value ?? "").Trim(), "12H", StringComparison.OrdinalIgnoreCase) ? "12H" : "7H5";

    public static string NormalizeJoined(string? value)
    {
        var raw = (value ?? "").Trim();
        // A value starting with a digit keeps its first ten characters, so a "yyyy-MM-ddTHH:mm:ss"
        // timestamp is cut to its date part; anything shorter or non-numeric gives "".
        if (raw.Length >= 10 && char.IsDigit(raw[0]))
        {
            return raw[..10];
        }
        return "";
    }

    /// <summary>Name + Phone required; null when ok. Others optional (saved as entered).</summary>
    public static string? Validate(string name, string phone) =>
        string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(phone)
            ? "Name and Phone are required"
            : null;

    /// <summary>Save parameters: p_person_id 0 = add · n = edit.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> ToFields()
    {
        // These assignments change the object itself, so calling ToFields also normalises the
        // model the form is bound to.
        Salary = Round2(Salary);
        HourPay = Round2(HourPay);
        // Zero or negative hours are replaced by the OT mode's default, as in FromStaff.
        PaidHoursPerDay = PaidHoursPerDay > 0 ? Round2(PaidHoursPerDay) : DefaultPaidHours(OtMode);
        OtPayDisabled = OtPayDisabled == 1 ? 1 : 0;
        OtMode = NormOtMode(OtMode);
        JobType = NormJobType(JobType);
        // A blank full name is sent as the trimmed short name.
        var fullName = string.IsNullOrWhiteSpace(FullName) ? Name.Trim() : FullName.Trim();
        return
        [
            new KeyValuePair<string, string>("p_person_id", PersonId.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_name", Name.Trim()),
            new KeyValuePair<string, string>("p_full_name", fullName),
            new KeyValuePair<string, string>("p_ic_number", IcNumber.Trim()),
            new KeyValuePair<string, string>("p_phone", Phone.Trim()),
            new KeyValuePair<string, string>("p_gender", Gender.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_joined", NormalizeJoined(Joined)),
            new KeyValuePair<string, string>("p_role", string.IsNullOrWhiteSpace(Role) ? "Staff" : Role.Trim()),
            new KeyValuePair<string, string>("p_bank_info", BankInfo.Trim()),
            new KeyValuePair<string, string>("p_job_type", JobType),
            new KeyValuePair<string, string>("p_salary", Num(Salary)),
            new KeyValuePair<string, string>("p_hour_pay", Num(HourPay)),
            new KeyValuePair<string, string>("p_ot_mode", OtMode),
            new KeyValuePair<string, string>("p_paid_hours_per_day", Num(PaidHoursPerDay)),
            new KeyValuePair<string, string>("p_ot_pay_disabled", OtPayDisabled.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_ot_x_normal", Num(OtXNormal)),
            new KeyValuePair<string, string>("p_ot_x_weekend", Num(OtXWeekend)),
            new KeyValuePair<string, string>("p_ot_x_rest_day", Num(OtXRestDay)),
            new KeyValuePair<string, string>("p_ot_x_holiday", Num(OtXHoliday))
        ];
    }

    private static void ApplyBranchOt(StaffProfile profile, SystemOption options)
    {
        // Non-positive branch values fall back to the same 1.5 and 3.0 used by the property
        // initialisers.
        profile.OtXNormal = options.OtXNormal > 0 ? options.OtXNormal : 1.5;
        profile.OtXWeekend = options.OtXWeekend > 0 ? options.OtXWeekend : 1.5;
        profile.OtXRestDay = options.OtXRestDay > 0 ? options.OtXRestDay : 1.5;
        profile.OtXHoliday = options.OtXHoliday > 0 ? options.OtXHoliday : 3.0;
    }

    /// <summary>
    /// Null and whitespace entries are skipped; when all are blank the result is "".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return "";
    }

    /// <summary>
    /// Rounds first, then "0.##" drops trailing zeros with a '.' separator in every culture: 1.5
    /// gives "1.5", 3.0 gives "3".
    /// </summary>
    private static string Num(double value) =>
        Round2(value).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Midpoints round away from zero rather than to even, so 0.125 gives 0.13, not 0.12.
    /// </summary>
    private static double Round2(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
