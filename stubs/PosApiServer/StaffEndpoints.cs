using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Staff: the list with today's schedule and stamps, the attendance clock, profiles (add, edit,
/// resign), the weekly schedules, and face enrollment and verification. Verification is a plain
/// stand-in: it compares the photo sent with the photos enrolled for that person.
/// </summary>
public static class StaffEndpoints
{
    /// <summary>The app's default pass mark (StaffFaceVerify.DefaultThreshold).</summary>
    private const double FaceThreshold = 0.85;

    private static readonly string[] AttendanceFields = ["in_time", "break_in_time", "break_out_time", "out_time"];

    public static void MapStaffEndpoints(this WebApplication app)
    {
        app.MapGet("/Staff", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var day = BusinessDay(DateTime.Now);
            lock (store.Gate)
            {
                var list = new JsonArray();
                foreach (var staff in store.Staffs.Values.Where(IsActive))
                    list.Add(StaffRow(store, staff, day));
                return Reply.Ok(list, list.Count);
            }
        });

        app.MapPost("/staff/pos_attendance", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var day = form.Get("p_day");
            var field = form.Get("p_field");
            if (!LocalDataJson.IsDay(day))
                return Reply.Fail("p_day must be yyyy-MM-dd");
            if (!AttendanceFields.Contains(field))
                return Reply.Fail("p_field must be one of " + string.Join(", ", AttendanceFields));
            if (!LocalDataJson.TryParse(form.Get("p_staff"), out var staffNode) || staffNode is not JsonObject staff)
                return Reply.Fail("p_staff must be a staff object");
            if (!LocalDataJson.TryParse(form.Get("p_calc"), out var calc) || calc is not (null or JsonObject))
                return Reply.Fail("p_calc must be a calc object");
            var stamp = LocalDataJson.Text(staff[field]);
            if (stamp == "")
                return Reply.Fail("p_staff has no " + field);
            var personId = LocalDataJson.Int(staff["person_id"]);
            lock (store.Gate)
            {
                if (!store.Staffs.TryGetValue(personId, out var known) || !IsActive(known))
                    return Reply.Fail("Unknown staff");
                if (!store.Attendance.TryGetValue((personId, day), out var row))
                {
                    if (field != "in_time")
                        return Reply.Fail("Not clocked in");
                    row = new JsonObject { ["person_id"] = personId, ["day"] = day };
                    store.Attendance[(personId, day)] = row;
                }
                row[field] = stamp;
                row["calc"] = calc?.DeepClone();
            }
            return Reply.Ok();
        });

        app.MapPost("/StaffManage", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (form.Get("p_name").Trim() == "" || form.Get("p_phone").Trim() == "")
                return Reply.Fail("Name and Phone are required");
            var personId = LocalDataJson.Int(form.Get("p_person_id"));
            lock (store.Gate)
            {
                JsonObject staff;
                if (personId > 0)
                {
                    if (!store.Staffs.TryGetValue(personId, out staff!) || !IsActive(staff))
                        return Reply.Fail("Unknown staff");
                }
                else
                {
                    personId = store.Staffs.Keys.DefaultIfEmpty(0).Max() + 1;
                    staff = new JsonObject { ["person_id"] = personId };
                    store.Staffs[personId] = staff;
                }
                foreach (var (key, name) in ProfileFields)
                    staff[name] = form.Get(key).Trim();
                foreach (var (key, name) in ProfileNumbers)
                    staff[name] = LocalDataJson.Dec(form.Get(key));
                staff["gender"] = LocalDataJson.Int(form.Get("p_gender"));
                staff["ot_pay_disabled"] = LocalDataJson.Int(form.Get("p_ot_pay_disabled"));
                return Reply.Ok(new JsonObject { ["person_id"] = personId });
            }
        });

        app.MapDelete("/StaffManage", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var body = await Reply.JsonBodyAsync(context.Request);
            var resigned = LocalDataJson.Text(body["p_resigned"]);
            if (!LocalDataJson.IsDay(resigned))
                return Reply.Fail("p_resigned must be yyyy-MM-dd");
            lock (store.Gate)
            {
                if (!store.Staffs.TryGetValue(LocalDataJson.Int(body["p_person_id"]), out var staff) || !IsActive(staff))
                    return Reply.Fail("Unknown staff");
                staff["resigned"] = resigned;
            }
            return Reply.Ok();
        });

        app.MapGet("/Staff/schedule", (HttpContext context, StubStore store, string? p_startDay) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var startDay = p_startDay ?? "";
            if (!LocalDataJson.IsDay(startDay))
                return Reply.Fail("p_startDay must be yyyy-MM-dd");
            lock (store.Gate)
            {
                var rates = store.ScheduleRates.GetValueOrDefault(startDay, "");
                var list = new JsonArray();
                foreach (var staff in store.Staffs.Values.Where(IsActive))
                {
                    var personId = LocalDataJson.Int(staff["person_id"]);
                    list.Add(new JsonObject
                    {
                        ["person_id"] = personId,
                        ["first_name"] = LocalDataJson.Text(staff["first_name"]),
                        ["start_day"] = startDay,
                        ["schedules"] = store.Schedules.GetValueOrDefault((personId, startDay), ""),
                        ["rates"] = rates,
                    });
                }
                return Reply.Ok(list, list.Count);
            }
        });

        app.MapPost("/Staff/schedules", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var startDay = form.Get("p_startDay");
            if (!LocalDataJson.IsDay(startDay))
                return Reply.Fail("p_startDay must be yyyy-MM-dd");
            if (!LocalDataJson.TryParse(form.Get("p_staffs"), out var staffsNode) || staffsNode is not JsonArray staffs)
                return Reply.Fail("p_staffs must be an array of {personId, schedules}");
            lock (store.Gate)
            {
                // Checked before storing any, so a bad list leaves the week as it was.
                foreach (var item in staffs)
                    if (!store.Staffs.ContainsKey(LocalDataJson.Int(item?["personId"])))
                        return Reply.Fail("Unknown staff " + LocalDataJson.Text(item?["personId"]));
                foreach (var item in staffs)
                    store.Schedules[(LocalDataJson.Int(item!["personId"]), startDay)] = LocalDataJson.Text(item["schedules"]);
                store.ScheduleRates[startDay] = form.Get("p_rates");
            }
            return Reply.Ok(null, staffs.Count);
        });

        app.MapGet("/Staff/face", (HttpContext context, StubStore store, int person_id) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
            {
                if (!store.Faces.TryGetValue(person_id, out var faces))
                    return Reply.Fail("No face registered");
                return Reply.Ok(new JsonObject
                {
                    ["front"] = Convert.ToBase64String(faces[0]),
                    ["left"] = Convert.ToBase64String(faces[1]),
                    ["right"] = Convert.ToBase64String(faces[2]),
                });
            }
        });

        app.MapPost("/Staff/enroll", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            if (!context.Request.HasFormContentType)
                return Reply.Fail("Expected multipart form data");
            var form = await context.Request.ReadFormAsync();
            var faces = new byte[3][];
            var names = new[] { "image_front", "image_left", "image_right" };
            for (var i = 0; i < names.Length; i++)
            {
                faces[i] = await FileBytesAsync(form.Files[names[i]]);
                if (faces[i].Length == 0)
                    return Reply.Fail(names[i] + " is required");
            }
            var personId = LocalDataJson.Int(form["person_id"].ToString());
            lock (store.Gate)
            {
                if (!store.Staffs.TryGetValue(personId, out var staff) || !IsActive(staff))
                    return Reply.Fail("Unknown staff");
                store.Faces[personId] = faces;
            }
            return Reply.Ok();
        });

        app.MapPost("/Staff/verify", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            if (!context.Request.HasFormContentType)
                return Reply.Fail("Expected multipart form data");
            var form = await context.Request.ReadFormAsync();
            var image = await FileBytesAsync(form.Files["image"]);
            if (image.Length == 0)
                return Reply.Fail("image is required");
            var personId = LocalDataJson.Int(form["person_id"].ToString());
            byte[][]? faces;
            lock (store.Gate)
                store.Faces.TryGetValue(personId, out faces);
            if (faces == null)
                return Reply.Fail("No face registered for this staff");
            var score = Math.Round(faces.Max(face => Similarity(image, face)), 4);
            return Reply.Ok(new JsonObject
            {
                ["success"] = score >= FaceThreshold,
                ["score"] = score,
                ["threshold"] = FaceThreshold,
            });
        });
    }

    /// <summary>Text form fields and the PosStaff names they are kept under.</summary>
    private static readonly (string Key, string Name)[] ProfileFields =
    [
        ("p_name", "first_name"), ("p_full_name", "full_name"), ("p_ic_number", "ic_number"),
        ("p_phone", "phone_number"), ("p_joined", "joined"), ("p_role", "role"),
        ("p_bank_info", "bank_info"), ("p_job_type", "job_type"), ("p_ot_mode", "ot_mode"),
    ];

    private static readonly (string Key, string Name)[] ProfileNumbers =
    [
        ("p_salary", "salary"), ("p_hour_pay", "hour_pay"), ("p_paid_hours_per_day", "paid_hours_per_day"),
        ("p_ot_x_normal", "ot_x_normal"), ("p_ot_x_weekend", "ot_x_weekend"),
        ("p_ot_x_rest_day", "ot_x_rest_day"), ("p_ot_x_holiday", "ot_x_holiday"),
    ];

    private static bool IsActive(JsonObject staff) => LocalDataJson.Text(staff["resigned"]) == "";

    /// <summary>The app's attendance day: before 04:00 it is still the previous day.</summary>
    private static string BusinessDay(DateTime now) =>
        (now.Hour < 4 ? now.Date.AddDays(-1) : now.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A member as the board shows them: the profile, the day's shift from this week's schedule
    /// ("date,s,e" a shift, "date,OFF" a day off, else none) and the day's stamps.
    /// </summary>
    private static JsonObject StaffRow(StubStore store, JsonObject staff, string day)
    {
        var row = staff.DeepClone().AsObject();
        var personId = LocalDataJson.Int(staff["person_id"]);
        var date = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var monday = date.AddDays(-(((int)date.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var cell = store.Schedules.GetValueOrDefault((personId, monday), "")
            .Split(';').Select(t => t.Split(',')).FirstOrDefault(t => t[0].Trim() == day) ?? [];
        row["exists_schedule"] = cell.Length == 3;
        row["off_today"] = cell.Length > 1 && cell[1].Trim() == "OFF";
        row["begin_time"] = cell.Length == 3 ? cell[1].Trim() : "";
        row["end_time"] = cell.Length == 3 ? cell[2].Trim() : "";
        store.Attendance.TryGetValue((personId, day), out var stamps);
        foreach (var field in AttendanceFields)
            row[field] = LocalDataJson.Text(stamps?[field]);
        return row;
    }

    private static async Task<byte[]> FileBytesAsync(IFormFile? file)
    {
        if (file == null)
            return [];
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// The plainest honest comparison of two photos: the share of byte positions where both files
    /// agree, over the longer one. The same photo scores 1; two different JPEGs score near 0.
    /// </summary>
    private static double Similarity(byte[] a, byte[] b)
    {
        var same = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
            if (a[i] == b[i])
                same++;
        return (double)same / Math.Max(a.Length, b.Length);
    }
}
