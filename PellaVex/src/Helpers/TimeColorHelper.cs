/*
 * Turns an order's creation timestamp string into colour class names and display text for order
 * timers. GetClass measures the minutes since creation and picks a limit from SystemOption by
 * weekday or weekend and by lunch or dinner. It splits that limit into green, yellow and orange
 * thresholds and returns red beyond them. The formatting methods share the same parsing and return
 * empty text when the input can't be parsed.
 */
using PellaVex.Models;

namespace PellaVex.Helpers;

public static class TimeColorHelper
{
    public const string Idle = "t-idle";
    public const string Green = "t-green";
    public const string Yellow = "t-yellow";
    public const string Orange = "t-orange";
    public const string Red = "t-red";

    public static string GetClass(string created, int branchSn, SystemOption option)
    {
        // Blank or unparseable timestamps, and timestamps in the future, fall back to the idle
        // class rather than a colour.
        if (string.IsNullOrWhiteSpace(created) || !TryParseCreated(created, out var dt)) return Idle;
        var elapsed = (DateTime.Now - dt).TotalMinutes;
        if (elapsed < 0 || double.IsNaN(elapsed)) return Idle;
        // Branch 82 skips the configured limits entirely: up to 60 minutes is green, and anything
        // later is red.
        if (branchSn == 82)
            return elapsed <= 60 ? Green : Red;

        var limit = GetLimit(dt, option);
        var steps = GetSteps(limit);
        if (elapsed <= steps.Green) return Green;
        if (elapsed <= steps.Yellow) return Yellow;
        if (elapsed <= steps.Orange) return Orange;
        return Red;
    }

    public static string FormatClock(string created)
    {
        if (string.IsNullOrWhiteSpace(created) || !TryParseCreated(created, out var dt)) return "";
        return dt.ToString("HH:mm");
    }

    public static string FormatTimeAgo(string created)
    {
        if (string.IsNullOrWhiteSpace(created) || !TryParseCreated(created, out var dt)) return "";
        var min = (DateTime.Now - dt).TotalMinutes;
        // Negative elapsed times also land here, so future timestamps read as just now.
        if (min < 1) return "just now";
        if (min < 60) return $"{(int)min} min ago";
        if (min < 1440) return $"{(int)(min / 60)} hr ago";
        return $"{(int)(min / 1440)} days ago";
    }

    public const string DisplayTime = "time";
    public const string DisplayElapsed = "elapsed";

    /// <summary>관리자 설정이 있으면 그대로, 없으면 지점 3/70/74/91은 경과시간.</summary>
    public static string GetTableTimeDisplay(SystemOption option, int branchSn)
    {
        // 관리자 설정을 먼저 따름 (패널에서 시간↔경과 전환 가능)
        if (option.TableTimeDisplay == DisplayTime || option.TableTimeDisplay == DisplayElapsed)
            return option.TableTimeDisplay;

        if (branchSn is 3 or 70 or 74 or 91)
            return DisplayElapsed;
        return DisplayTime;
    }

    public static string FormatOrderTime(string created, int branchSn, SystemOption option)
    {
        return GetTableTimeDisplay(option, branchSn) == DisplayElapsed
            ? FormatMinutesAgo(created)
            : FormatClock(created);
    }

    /// <summary>경과(분) 표시: 3m ago</summary>
    public static string FormatMinutesAgo(string created)
    {
        if (string.IsNullOrWhiteSpace(created) || !TryParseCreated(created, out var dt)) return "";
        // The value is floored and clamped at zero, so a timestamp a few seconds in the future
        // shows 0m ago.
        var min = Math.Max(0, (int)Math.Floor((DateTime.Now - dt).TotalMinutes));
        return $"{min}m ago";
    }

    public static bool TryParseCreated(string created, out DateTime dt)
    {
        return DateTime.TryParse(created, out dt);
    }

    private static int? GetLimit(DateTime dt, SystemOption option)
    {
        if (!option.UseTableTimeLimit)
            return option.TableTimeDefaultMinutes > 0 ? option.TableTimeDefaultMinutes : null;

        var dow = (int)dt.DayOfWeek;
        // Orders created before 16:00 count as lunch; DayOfWeek values 0 and 6 are Sunday and
        // Saturday.
        var lunch = dt.Hour < 16;
        var weekend = dow == 0 || dow == 6;
        if (weekend)
            return lunch ? option.TableTimeWeekendLunch : option.TableTimeWeekendDinner;
        return lunch ? option.TableTimeWeekdayLunch : option.TableTimeWeekdayDinner;
    }

    private static (int Green, int Yellow, int Orange) GetSteps(int? limit)
    {
        // A missing or non-positive limit, including a per-period option left at 0, uses the
        // 120-minute ladder.
        if (limit == null || limit <= 0 || limit == 120)
            return (80, 100, 120);
        if (limit == 100)
            return (60, 80, 100);
        // Other limits scale: for 90 minutes, green ends at round(60.3)=60, yellow at
        // round(74.7)=75 and orange at 90.
        return (
            (int)Math.Round(limit.Value * 0.67),
            (int)Math.Round(limit.Value * 0.83),
            limit.Value);
    }
}
