/*
 * Wraps the reservation endpoints of RestApiService for the cashier and passes the same token on
 * every call. Reads use GET and turn loosely typed JSON into models. A failed status or an
 * unexpected shape gives an empty collection, a default object or null. Writes send form fields by
 * POST or PUT and return an (ok, message) pair with a fallback message. The private Read helpers
 * return "", 0 or false for missing or mistyped properties, and they accept numbers sent as
 * strings and booleans sent as numbers or strings.
 */
using System.Text.Json;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// One open-slot option from <c>/Reservation/available_slots</c> (or between-meal suggestions).
/// </summary>
public sealed class ReservationSlot
{
    /// <summary>
    /// ParseSlot drops any slot whose start is blank, so every slot built by this client has a
    /// non-empty Start.
    /// </summary>
    public string Start { get; init; } = "";
    public string End { get; init; } = "";
    public string Label { get; init; } = "";
    public string AssignedArea { get; init; } = "";
    /// <summary>
    /// Zero when the JSON value is missing, non-numeric or not a whole 32-bit integer.
    /// </summary>
    public int DurationMinutes { get; init; }
}

/// <summary>
/// Composite result of available-slot lookup: preferred-time match, suggestions, fallback slots.
/// </summary>
public sealed class ReservationSlotsResult
{
    public bool Enabled { get; init; }
    public IReadOnlyList<ReservationSlot> Suggestions { get; init; } = Array.Empty<ReservationSlot>();
    public IReadOnlyList<ReservationSlot> Slots { get; init; } = Array.Empty<ReservationSlot>();
    public bool NeedsTableChoice { get; init; }
    /// <summary>
    /// Null when the property is absent or not an object, or when its start is blank.
    /// </summary>
    public ReservationSlot? PreferredMatch { get; init; }
    public bool OutdoorAlternative { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// Result of <c>/Reservation/option</c> (reservation-option flag).
/// </summary>
public sealed class ReservationOption
{
    public bool Enabled { get; init; }
    /// <summary>
    /// The 90-minute default also applies when the option request fails or the server reports a
    /// non-positive duration.
    /// </summary>
    public int DefaultDurationMinutes { get; init; } = 90;
}

/// <summary>
/// Reservation surface for the cashier: month counts, day list, available slots,
/// create / confirm / field update.
/// </summary>
public sealed class ReservationClient
{
    private readonly RestApiService _api;
    /// <summary>
    /// Stored once and sent unchanged with every request, so a token that has expired needs a new
    /// client.
    /// </summary>
    private readonly string _token;

    public ReservationClient(RestApiService api, string token)
    {
        _api = api;
        _token = token;
    }

    /// <summary>Per-day booking counts for year-month; keys are "yyyy-MM-dd".</summary>
    public async Task<Dictionary<string, int>> LoadMonthCountsAsync(string month)
    {
        // The month is URL-escaped but not validated, so its format is whatever the caller passes.
        var response = await _api.GetAsync($"/Reservation/month?p_month={Uri.EscapeDataString(month)}", _token).ConfigureAwait(false);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // A failed request gives the same empty dictionary as a month with no bookings.
        if (!response.Status || response.Response.ValueKind != JsonValueKind.Array) return result;
        foreach (var item in response.Response.EnumerateArray())
        {
            var date = ReadString(item, "day");
            // Skips days shorter than ten characters, including a missing "day" that ReadString
            // turns into "". Longer values are cut to their first ten characters, so a full
            // timestamp becomes a bare day key.
            if (date.Length < 10) continue;
            // A repeated day overwrites the earlier entry, and a missing or non-integer "cnt"
            // stores 0.
            result[date[..10]] = ReadInt(item, "cnt");
        }
        return result;
    }

    /// <summary>Reservations for one day; status / reservationCount from the daily route.</summary>
    public async Task<List<ReservationRecord>> LoadDayAsync(string day)
    {
        var response = await _api.GetAsync($"/Reservation/day?p_day={Uri.EscapeDataString(day)}", _token).ConfigureAwait(false);
        var result = new List<ReservationRecord>();
        // Only an object with a "reservations" array is accepted, and any other body gives an
        // empty list.
        if (!response.Status
            || response.Response.ValueKind != JsonValueKind.Object
            || !response.Response.TryGetProperty("reservations", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (var row in rows.EnumerateArray()) result.Add(ParseRecord(row));
        return result;
    }

    /// <summary>Reservation option flag from the API.</summary>
    public async Task<ReservationOption> LoadOptionAsync()
    {
        var response = await _api.GetAsync("/Reservation/option", _token).ConfigureAwait(false);
        if (!response.Status || response.Response.ValueKind != JsonValueKind.Object)
            return new ReservationOption();
        // A missing key reads as 0, so the fallback gives 90. A value of 120 is kept as 120.
        var duration = ReadInt(response.Response, "defaultDurationMinutes");
        return new ReservationOption
        {
            Enabled = ReadBool(response.Response, "enabled"),
            DefaultDurationMinutes = duration > 0 ? duration : 90
        };
    }

    /// <summary>
    /// Available slots for a day. Includes preferred-time match, suggestions,
    /// fallback slots, and outdoor hint in one round-trip.
    /// </summary>
    public async Task<ReservationSlotsResult?> LoadSlotsAsync(string day, int adults, int kids,
        string areaType, int durationMinutes, string preferredTime, string tableChoice, int excludeSn)
    {
        // Numbers use InvariantCulture so the query never contains locale-specific digits or
        // separators.
        var url = new List<string>
        {
            $"p_day={Uri.EscapeDataString(day)}",
            $"p_adults={adults.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            $"p_kids={kids.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            $"p_area_type={Uri.EscapeDataString(areaType)}",
            $"p_duration_minutes={durationMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
        };
        // The preferred time is sent only when it has visible characters.
        if (!string.IsNullOrWhiteSpace(preferredTime))
            url.Add($"p_preferred_time={Uri.EscapeDataString(preferredTime)}");
        // Only the exact strings "ONE" and "TWO" are sent as p_six_guest_choice. Any other value,
        // including lower case, leaves the parameter out.
        if (tableChoice is "ONE" or "TWO")
            url.Add($"p_six_guest_choice={tableChoice}");
        // Zero or negative means there is no reservation to exclude, so the parameter is left out.
        if (excludeSn > 0)
            url.Add($"p_exclude_sn={excludeSn.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

        var response = await _api.GetAsync($"/Reservation/available_slots?{string.Join("&", url)}", _token).ConfigureAwait(false);
        // Null means the request failed, which is distinct from a result whose lists are empty.
        if (!response.Status || response.Response.ValueKind != JsonValueKind.Object) return null;
        var body = response.Response;
        return new ReservationSlotsResult
        {
            Enabled = ReadBool(body, "enabled"),
            NeedsTableChoice = ReadBool(body, "needsTableChoice"),
            PreferredMatch = ReadSlot(body, "preferredMatch"),
            Suggestions = ReadSlots(body, "suggestions"),
            Slots = ReadSlots(body, "slots"),
            OutdoorAlternative = ReadBool(body, "outdoorAlternativeAvailable"),
            Message = ReadString(body, "message")
        };
    }

    /// <summary>POST a new reservation; returns the server-reported reason on failure.</summary>
    public async Task<(bool ok, string message)> SaveAsync(IEnumerable<KeyValuePair<string, string>> fields)
    {
        var response = await _api.PostFormAsync("/Reservation", fields, _token).ConfigureAwait(false);
        // The message is "Save failed" whenever Error is blank, even if Status is true, so callers
        // must check ok before showing it.
        return (response.Status, string.IsNullOrWhiteSpace(response.Error) ? "Save failed" : response.Error);
    }

    /// <summary>
    /// Set a reservation's status via <c>/Reservation/confirm</c>.
    /// </summary>
    public async Task<(bool ok, string message)> ConfirmAsync(int sn, string status)
    {
        // Confirm always sends an empty p_datetime and a p_table_name_id of "0", so only the
        // status is set here.
        var query = new[]
        {
            new KeyValuePair<string, string>("p_sn", sn.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_status", status),
            new KeyValuePair<string, string>("p_datetime", ""),
            new KeyValuePair<string, string>("p_table_name_id", "0")
        };
        var response = await _api.PostFormAsync("/Reservation/confirm", query, _token).ConfigureAwait(false);
        return (response.Status, string.IsNullOrWhiteSpace(response.Error) ? "Update failed" : response.Error);
    }

    /// <summary>
    /// Changes one named field of reservation sn with a PUT to /Reservation. The field name and
    /// value go through unchecked, and the message falls back to "Update failed" when Error is
    /// blank.
    /// </summary>
    public async Task<(bool ok, string message)> UpdateFieldAsync(int sn, string field, string value)
    {
        var query = new[]
        {
            new KeyValuePair<string, string>("p_sn", sn.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_field", field),
            new KeyValuePair<string, string>("p_value", value)
        };
        var response = await _api.PutFormAsync("/Reservation", query, _token).ConfigureAwait(false);
        return (response.Status, string.IsNullOrWhiteSpace(response.Error) ? "Update failed" : response.Error);
    }

    private static ReservationRecord ParseRecord(JsonElement row)
    {
        // Derive `durationMinutes` from date/end_date.
        var startText = ReadString(row, "date");
        var endText = ReadString(row, "end_date");
        var duration = 90;
        // Both texts are parsed with InvariantCulture. If either fails, or the end is not after
        // the start, the duration stays 90.
        if (DateTime.TryParse(startText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var startDt)
            && DateTime.TryParse(endText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var endDt)
            && endDt > startDt)
        {
            // A start at 18:00 and an end at 19:45 give 105 minutes. Math.Round uses banker's
            // rounding by default, so 90.5 minutes becomes 90.
            duration = (int)Math.Round((endDt - startDt).TotalMinutes);
        }
        return new ReservationRecord
        {
            Sn = ReadInt(row, "sn"),
            Name = ReadString(row, "name"),
            Phone = ReadString(row, "phone"),
            Adults = ReadInt(row, "adults"),
            Kids = ReadInt(row, "kids"),
            Day = ReadString(row, "day"),
            Date = startText,
            Memo = ReadString(row, "memo"),
            Option = ReadString(row, "option"),
            AreaType = ReadString(row, "area_type"),
            AssignedArea = ReadString(row, "assigned_area"),
            TableChoice = ReadString(row, "table_choice"),
            TableCount = ReadInt(row, "table_count"),
            EndDate = endText,
            Alarm = ReadInt(row, "alarm"),
            SentSms = ReadInt(row, "sent_sms"),
            Confirm = ReadString(row, "confirm"),
            VisitCount = ReadInt(row, "reservationCount"),
            DurationMinutes = duration
        };
    }

    private static List<ReservationSlot> ReadSlots(JsonElement body, string name)
    {
        var result = new List<ReservationSlot>();
        // A missing or non-array property gives an empty list rather than null.
        if (!body.TryGetProperty(name, out var rows) || rows.ValueKind != JsonValueKind.Array) return result;
        foreach (var item in rows.EnumerateArray())
        {
            var slot = ParseSlot(item);
            // Entries with a blank start are skipped, so the list can be shorter than the JSON
            // array.
            if (slot != null) result.Add(slot);
        }
        return result;
    }

    private static ReservationSlot? ReadSlot(JsonElement body, string name)
    {
        if (!body.TryGetProperty(name, out var item) || item.ValueKind != JsonValueKind.Object) return null;
        return ParseSlot(item);
    }

    private static ReservationSlot? ParseSlot(JsonElement item)
    {
        var start = ReadString(item, "start");
        // A blank start disqualifies the whole slot, because the other fields have no meaning
        // without it.
        if (string.IsNullOrWhiteSpace(start)) return null;
        return new ReservationSlot
        {
            Start = start,
            End = ReadString(item, "end"),
            Label = ReadString(item, "label"),
            AssignedArea = ReadString(item, "assignedArea"),
            DurationMinutes = ReadInt(item, "durationMinutes")
        };
    }

    private static string ReadString(JsonElement el, string name)
    {
        // A non-object element or a missing property gives "", and callers such as
        // LoadMonthCountsAsync rely on that to skip rows.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => ""
        };
    }

    private static int ReadInt(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var value)) return 0;
        // TryGetInt32 fails for 3.5 or for values beyond the int range. Those cases fall through
        // to 0, because the string branch only handles string kinds.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed)) return parsed;
        // Numeric strings such as "42" or " 42 " parse with InvariantCulture. Other strings give
        // 0.
        if (value.ValueKind == JsonValueKind.String
            && int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out parsed))
            return parsed;
        return 0;
    }

    private static bool ReadBool(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var value)) return false;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => value.GetString() is "1" or "true" or "True",
            _ => false
        };
    }
}
