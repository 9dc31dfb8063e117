using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Reservations: kept by sn, listed by day and counted by month, confirmed, cancelled, deleted
/// and silenced. Free times come from the day's reservations: a table of an area is taken while a
/// reservation assigned to that area runs, and an area has the tables seed.json gives it. The
/// alarm reads the count of new (ringing, unanswered) reservations and the highest sn.
/// </summary>
public static class ReservationEndpoints
{
    private const string Stamp = "yyyy-MM-dd HH:mm:ss";

    public static void MapReservationEndpoints(this WebApplication app)
    {
        app.MapGet("/Reservation/option", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            return Reply.Ok(new JsonObject
            {
                ["enabled"] = LocalDataJson.Int(store.ReservationOption["enabled"]) == 1,
                ["defaultDurationMinutes"] = DefaultDuration(store),
            });
        });

        app.MapGet("/Reservation/month", (HttpContext context, StubStore store, string? p_month) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var month = p_month ?? "";
            if (!DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return Reply.Fail("p_month must be yyyy-MM");
            lock (store.Gate)
            {
                var list = new JsonArray();
                foreach (var day in Live(store).Select(r => Day(r)).Where(d => d.StartsWith(month + "-", StringComparison.Ordinal))
                             .GroupBy(d => d).OrderBy(g => g.Key, StringComparer.Ordinal))
                    list.Add(new JsonObject { ["day"] = day.Key, ["cnt"] = day.Count() });
                return Reply.Ok(list, list.Count);
            }
        });

        app.MapGet("/Reservation/day", (HttpContext context, StubStore store, string? p_day) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var day = p_day ?? "";
            if (!LocalDataJson.IsDay(day))
                return Reply.Fail("p_day must be yyyy-MM-dd");
            lock (store.Gate)
            {
                var list = new JsonArray();
                foreach (var reservation in Live(store).Where(r => Day(r) == day).OrderBy(r => LocalDataJson.Text(r["date"]), StringComparer.Ordinal))
                {
                    var row = reservation.DeepClone().AsObject();
                    // How many times this guest (by phone) has booked.
                    var phone = LocalDataJson.Text(reservation["phone"]);
                    row["reservationCount"] = phone == "" ? 1 : Live(store).Count(r => LocalDataJson.Text(r["phone"]) == phone);
                    list.Add(row);
                }
                return Reply.Ok(new JsonObject { ["reservations"] = list }, list.Count);
            }
        });

        app.MapGet("/Reservation/available_slots", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var query = context.Request.Query;
            var day = query["p_day"].ToString();
            if (!LocalDataJson.IsDay(day))
                return Reply.Fail("p_day must be yyyy-MM-dd");
            var guests = LocalDataJson.Int(query["p_adults"].ToString()) + LocalDataJson.Int(query["p_kids"].ToString());
            if (guests <= 0)
                return Reply.Fail("At least 1 guest");
            var choice = query["p_six_guest_choice"].ToString();
            var duration = LocalDataJson.Int(query["p_duration_minutes"].ToString());
            if (duration <= 0)
                duration = DefaultDuration(store);
            var areas = Areas(query["p_area_type"].ToString());
            var preferred = query["p_preferred_time"].ToString();
            var exclude = LocalDataJson.Int(query["p_exclude_sn"].ToString());
            var need = TablesNeeded(guests, choice);

            lock (store.Gate)
            {
                var slots = new List<JsonObject>();
                foreach (var start in Starts(store, day, duration))
                    foreach (var area in areas)
                        if (IsFree(store, area, start, duration, need, exclude))
                            slots.Add(Slot(start, duration, area));
                var match = slots.FirstOrDefault(s => LocalDataJson.Text(s["label"]) == preferred);
                var suggestions = new JsonArray();
                var outdoorAlternative = false;
                if (preferred != "" && match == null
                    && DateTime.TryParseExact(day + " " + preferred, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var wanted))
                {
                    // The three free times closest to the one asked for.
                    foreach (var slot in slots.OrderBy(s => Math.Abs((Start(s) - wanted).TotalMinutes)).Take(3))
                        suggestions.Add(slot.DeepClone());
                    outdoorAlternative = !areas.Contains("OUTDOOR") && IsFree(store, "OUTDOOR", wanted, duration, need, exclude);
                }
                return Reply.Ok(new JsonObject
                {
                    ["enabled"] = LocalDataJson.Int(store.ReservationOption["enabled"]) == 1,
                    ["needsTableChoice"] = guests == 6 && choice is not ("ONE" or "TWO"),
                    ["preferredMatch"] = match?.DeepClone(),
                    ["suggestions"] = suggestions,
                    ["slots"] = new JsonArray(slots.Select(s => (JsonNode)s).ToArray()),
                    ["outdoorAlternativeAvailable"] = outdoorAlternative,
                    ["message"] = slots.Count == 0 ? "No available time on this day" : "",
                });
            }
        });

        app.MapPost("/Reservation", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var name = form.Get("p_name").Trim();
            if (name == "")
                return Reply.Fail("Enter a name");
            if (!DateTime.TryParseExact(form.Get("p_date"), Stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                return Reply.Fail("p_date must be " + Stamp);
            var adults = LocalDataJson.Int(form.Get("p_adults"));
            var kids = LocalDataJson.Int(form.Get("p_kids"));
            if (adults + kids <= 0)
                return Reply.Fail("Enter at least 1 guest");
            var duration = LocalDataJson.Int(form.Get("p_duration_minutes"));
            if (duration <= 0)
                duration = DefaultDuration(store);
            var choice = form.Get("p_table_choice");
            var area = form.Get("p_assigned_area").Trim().ToUpperInvariant();
            var sn = LocalDataJson.Int(form.Get("p_sn"));
            lock (store.Gate)
            {
                JsonObject? reservation = null;
                if (sn > 0 && (!store.Reservations.TryGetValue(sn, out reservation) || IsDeleted(reservation)))
                    return Reply.Fail("Unknown reservation");
                if (area != "" && !IsFree(store, area, start, duration, TablesNeeded(adults + kids, choice), sn))
                    return Reply.Fail("The time is no longer available");
                if (reservation == null)
                {
                    sn = store.NextReservationSn();
                    reservation = new JsonObject { ["sn"] = sn, ["alarm"] = 1, ["sent_sms"] = 0, ["confirm"] = "", ["deleted"] = 0 };
                    store.Reservations[sn] = reservation;
                }
                reservation["name"] = name;
                reservation["phone"] = form.Get("p_phone").Trim();
                reservation["adults"] = adults;
                reservation["kids"] = kids;
                reservation["day"] = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                reservation["date"] = start.ToString(Stamp, CultureInfo.InvariantCulture);
                reservation["end_date"] = start.AddMinutes(duration).ToString(Stamp, CultureInfo.InvariantCulture);
                reservation["memo"] = form.Get("p_memo");
                reservation["option"] = form.Get("p_option");
                reservation["area_type"] = form.Get("p_area_type");
                reservation["assigned_area"] = area;
                reservation["table_choice"] = choice;
                reservation["table_count"] = TablesNeeded(adults + kids, choice);
                return Reply.Ok(new JsonObject { ["sn"] = sn });
            }
        });

        app.MapPost("/Reservation/confirm", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var confirm = form.Get("p_status") switch { "Success" => "S", "Cancel" => "C", _ => "" };
            if (confirm == "")
                return Reply.Fail("p_status must be Success or Cancel");
            lock (store.Gate)
            {
                if (!store.Reservations.TryGetValue(LocalDataJson.Int(form.Get("p_sn")), out var reservation) || IsDeleted(reservation))
                    return Reply.Fail("Unknown reservation");
                reservation["confirm"] = confirm;
            }
            return Reply.Ok();
        });

        app.MapPut("/Reservation", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var field = form.Get("p_field");
            if (field is not ("deleted" or "alarm"))
                return Reply.Fail("p_field must be deleted or alarm");
            lock (store.Gate)
            {
                if (!store.Reservations.TryGetValue(LocalDataJson.Int(form.Get("p_sn")), out var reservation) || IsDeleted(reservation))
                    return Reply.Fail("Unknown reservation");
                reservation[field] = LocalDataJson.Int(form.Get("p_value")) == 1 ? 1 : 0;
            }
            return Reply.Ok();
        });

        app.MapGet("/reservation/count", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(null, Live(store).Count(r => LocalDataJson.Int(r["alarm"]) == 1 && LocalDataJson.Text(r["confirm"]) == ""));
        });

        app.MapGet("/reservation/last", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(null, store.LastReservationSn);
        });
    }

    private static bool IsDeleted(JsonObject reservation) => LocalDataJson.Int(reservation["deleted"]) == 1;

    private static IEnumerable<JsonObject> Live(StubStore store) => store.Reservations.Values.Where(r => !IsDeleted(r));

    private static string Day(JsonObject reservation) => LocalDataJson.Text(reservation["day"]);

    private static int DefaultDuration(StubStore store)
    {
        var minutes = LocalDataJson.Int(store.ReservationOption["defaultDurationMinutes"]);
        return minutes > 0 ? minutes : 90;
    }

    /// <summary>indoor / INDOOR_ONLY → INDOOR, outdoor / OUTDOOR_ONLY → OUTDOOR, ANY → both.</summary>
    private static string[] Areas(string areaType) => areaType.ToUpperInvariant() switch
    {
        "OUTDOOR" or "OUTDOOR_ONLY" => ["OUTDOOR"],
        "ANY" => ["INDOOR", "OUTDOOR"],
        _ => ["INDOOR"],
    };

    /// <summary>Up to 6 guests sit at one table, more at two; exactly 6 may ask for two.</summary>
    private static int TablesNeeded(int guests, string choice) =>
        guests > 6 || (guests == 6 && choice == "TWO") ? 2 : 1;

    /// <summary>Every slot start from opening time on, so the reservation ends by closing time.</summary>
    private static IEnumerable<DateTime> Starts(StubStore store, string day, int duration)
    {
        var date = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var step = LocalDataJson.Int(store.ReservationOption["slotMinutes"]);
        var open = date.AddHours(LocalDataJson.Int(store.Branch["openTime"]));
        var close = date.AddHours(LocalDataJson.Int(store.Branch["closeTime"]));
        // A close hour not after the opening hour is after midnight, on the next day.
        if (close <= open)
            close = close.AddDays(1);
        for (var start = open; start.AddMinutes(duration) <= close; start = start.AddMinutes(step > 0 ? step : 30))
            yield return start;
    }

    /// <summary>
    /// Whether the area still has the tables, counting every live, not cancelled reservation
    /// assigned to it that overlaps the time (the one being edited left out).
    /// </summary>
    private static bool IsFree(StubStore store, string area, DateTime start, int duration, int need, int excludeSn)
    {
        var end = start.AddMinutes(duration);
        var taken = Live(store)
            .Where(r => LocalDataJson.Int(r["sn"]) != excludeSn && LocalDataJson.Text(r["confirm"]) != "C"
                        && LocalDataJson.Text(r["assigned_area"]) == area
                        && Start(r) < end && Parse(LocalDataJson.Text(r["end_date"])) > start)
            .Sum(r => LocalDataJson.Int(r["table_count"]));
        return taken + need <= LocalDataJson.Int(store.ReservationOption["tables"]?[area]);
    }

    private static JsonObject Slot(DateTime start, int duration, string area) => new()
    {
        ["start"] = start.ToString(Stamp, CultureInfo.InvariantCulture),
        ["end"] = start.AddMinutes(duration).ToString(Stamp, CultureInfo.InvariantCulture),
        ["label"] = start.ToString("HH:mm", CultureInfo.InvariantCulture),
        ["assignedArea"] = area,
        ["durationMinutes"] = duration,
    };

    private static DateTime Start(JsonObject row) =>
        Parse(LocalDataJson.Text(row["start"] ?? row["date"]));

    private static DateTime Parse(string stamp) =>
        DateTime.ParseExact(stamp, Stamp, CultureInfo.InvariantCulture);
}
