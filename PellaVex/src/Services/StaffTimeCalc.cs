/*
 * Attendance figures that StaffAttendanceClock.BuildCalc fills in, written to JSON under the
 * snake_case names set on each property.
 */
using System.Text.Json.Serialization;

namespace PellaVex.Services;

/// <summary>
/// Calculated attendance figures for a staff member, serialised with snake_case field names.
/// </summary>
public sealed class StaffTimeCalc
{
    /// <summary>
    /// These defaults match what BuildCalc writes, so a new instance already reports pos_v2 and
    /// 7.5h.
    /// </summary>
    [JsonPropertyName("calc_ver")]
    public string CalcVer { get; set; } = "pos_v2";

    [JsonPropertyName("raw_working_minutes")]
    public int RawWorkingMinutes { get; set; }

    [JsonPropertyName("raw_break_minutes")]
    public int RawBreakMinutes { get; set; }

    /// <summary>
    /// BuildCalc copies the stored stamps unchanged into these four fields, turning null into an
    /// empty string.
    /// </summary>
    [JsonPropertyName("in_time_rounded")]
    public string InTimeRounded { get; set; } = "";

    [JsonPropertyName("out_time_rounded")]
    public string OutTimeRounded { get; set; } = "";

    [JsonPropertyName("break_in_time_rounded")]
    public string BreakInTimeRounded { get; set; } = "";

    [JsonPropertyName("break_out_time_rounded")]
    public string BreakOutTimeRounded { get; set; } = "";

    [JsonPropertyName("working_minutes")]
    public int WorkingMinutes { get; set; }

    [JsonPropertyName("break_minutes")]
    public int BreakMinutes { get; set; }

    [JsonPropertyName("work_net_minutes")]
    public int WorkNetMinutes { get; set; }

    [JsonPropertyName("calc_mode")]
    public string CalcMode { get; set; } = "7.5h";

    [JsonPropertyName("threshold_minutes")]
    public int ThresholdMinutes { get; set; }

    /// <summary>
    /// Net minutes above the threshold, floored to tens: a 450 threshold with 465 net gives 10. It
    /// is zero for part-time staff.
    /// </summary>
    [JsonPropertyName("overwork_minutes")]
    public int OverworkMinutes { get; set; }

    [JsonPropertyName("ot_start_time")]
    public string OtStartTime { get; set; } = "";

    /// <summary>
    /// BuildCalc sets this and NoBreakWorked to 0 and leaves OtStartTime empty.
    /// </summary>
    [JsonPropertyName("used_auto_break")]
    public int UsedAutoBreak { get; set; }

    [JsonPropertyName("no_break_worked")]
    public int NoBreakWorked { get; set; }

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = "";
}
