using System;
using System.Globalization;
using System.Text.Json;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Screen-agnostic rule for staff face verification: whether a clock action needs
/// face verify, the camera title, and interpreting the verify response.
/// </summary>
public static class StaffFaceVerify
{
    /// <summary>Fallback threshold, as a 0–1 ratio.</summary>
    public const double DefaultThreshold = 0.85;

    /// <summary>
    /// Shown as the failure message when the outer request status is false and no object body came
    /// back.
    /// </summary>
    public const string ServerError = "Face verification server error";
    public const string CameraCancelled = "Camera use was cancelled.";

    /// <summary>
    /// Which timesheet field needs face verification. Clock-in/out always
    /// verifies; break start/end verifies too when the caller asks for it.
    /// </summary>
    public static bool Applies(string field, bool includeBreak = false) =>
        field == "in_time" || field == "out_time" ||
        (includeBreak && (field == "break_in_time" || field == "break_out_time"));

    /// <summary>Camera window title per action.</summary>
    public static string CameraTitle(string field) => field switch
    {
        "in_time" => "Clock in",
        "out_time" => "Clock out",
        "break_in_time" => "Break start",
        "break_out_time" => "Break end",
        _ => "Verify"
    };

    /// <summary>
    /// Interprets a face-verify response. Nested Response.success wins when present;
    /// otherwise falls back to the outer request status. Score/threshold may arrive as
    /// percent (0–100) or ratio; both are normalised to 0–1. Pass when success and
    /// score ≥ threshold, else fail.
    /// </summary>
    public static Verdict FromResponse(ApiResponse response)
    {
        // Only an object body is read for success, score and threshold; arrays and scalars take
        // the fallback below.
        var body = response.Response;
        if (body.ValueKind != JsonValueKind.Object)
        {
            // No body (or a scalar) — fall back to the outer request status.
            return response.Status
                ? Evaluate(true, default)
                : new Verdict(false, ServerError);
        }
        // With an object body the outer status only matters when the body has no "success" field.
        return Evaluate(response.Status, body);
    }

    /// <summary>The pass/fail decision, over a raw response body (pure, testable).</summary>
    public static Verdict Evaluate(bool outerStatus, JsonElement body)
    {
        // Missing score reads as 0, so a body with success but no score passes only if the
        // threshold is 0 or below.
        var success = ReadSuccess(body, outerStatus);
        var score = Normalize(ReadDouble(body, "score"));
        // A present but non-numeric threshold still reads as 0 here, so any success passes; only
        // an absent or null one falls back to 0.85.
        var threshold = Has(body, "threshold")
            ? Normalize(ReadDouble(body, "threshold"))
            : DefaultThreshold;

        // Equal counts as a pass: score 0.85 against threshold 0.85 passes.
        if (success && score >= threshold)
            return new Verdict(true, "");

        // Percent for display only, e.g. a score of 0.8449 shows as 84%, while 0.845 rounds away
        // from zero to 85%.
        var scorePct = (int)Math.Round(score * 100, MidpointRounding.AwayFromZero);
        var thresholdPct = (int)Math.Round(threshold * 100, MidpointRounding.AwayFromZero);
        return new Verdict(false, $"Face verification failed. Score: {scorePct}% / Threshold: {thresholdPct}%");
    }

    private static bool ReadSuccess(JsonElement body, bool outerStatus)
    {
        if (body.ValueKind == JsonValueKind.Object &&
            body.TryGetProperty("success", out var s))
        {
            // Strings are matched exactly, so "True" or "yes" read as false.
            return s.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                // Any non-zero number counts as success.
                JsonValueKind.Number => s.TryGetDouble(out var n) && n != 0,
                JsonValueKind.String => s.GetString() is "true" or "1",
                _ => false
            };
        }
        // No body object or no "success" field: the outer request status decides.
        return outerStatus;
    }

    private static bool Has(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object &&
        body.TryGetProperty(name, out var el) &&
        el.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    // Lenient, culture-invariant number read. Booleans and json `null` read as 0
    // (plain JsonElement.GetDouble throws for both).
    private static double ReadDouble(JsonElement body, string name)
    {
        if (body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty(name, out var el))
        {
            // Absent field reads as 0, the same as an explicit 0.
            return 0;
        }
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
            return d;
        if (el.ValueKind == JsonValueKind.String &&
            double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d2))
        {
            return d2;
        }
        return 0;
    }

    /// <summary>
    /// Anything above 1 is taken as percent: 92 becomes 0.92, but 1 itself stays 1 (100%), and 0.5
    /// stays a ratio.
    /// </summary>
    private static double Normalize(double value) => value > 1 ? value / 100 : value;

    public readonly record struct Verdict(bool Passed, string Message);
}
