using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using NUnit.Framework;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.ViewModels;

namespace PellaVex.Tests;

/// <summary>
/// Staff attendance, profiles, faces and weekly schedules, and reservations with their alarm:
/// the services the windows' view models call, with the calls in the view models' own forms,
/// against the stand-in on loopback (and SQLite in a temp folder for the schedule cache).
/// </summary>
[TestFixture]
public sealed class StaffReservationTests
{
    private SessionService _session = null!;
    private RestApiService _api = null!;

    [SetUp]
    public async Task SetUp()
    {
        (_session, _api) = await StandIn.SignInAsync();
    }

    private static string Iso(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Adds a member as the profile window does for a new one; returns the server's id.</summary>
    private async Task<int> AddStaffAsync(string name)
    {
        var profile = StaffProfile.ForAdd(SystemOption.CreateDefault());
        profile.Name = name;
        profile.Phone = "011-" + name.Length;
        var saved = await _api.PostFormAsync("/StaffManage", profile.ToFields(), _session.AccessToken);
        Assert.That(saved.Status, Is.True, saved.Error);
        return saved.Response.GetProperty("person_id").GetInt32();
    }

    private async Task<List<PosStaff>> StaffsAsync()
    {
        var response = await _api.GetAsync("/Staff", _session.AccessToken);
        Assert.That(response.Status, Is.True, response.Error);
        return JsonSerializer.Deserialize<List<PosStaff>>(response.Response.GetRawText(), JsonOptions.Default)!;
    }

    private async Task<PosStaff?> StaffAsync(int personId) =>
        (await StaffsAsync()).FirstOrDefault(s => s.PersonId == personId);

    /// <summary>POST /Staff/schedules as StaffScheduleViewModel.PostRemoteAsync sends it.</summary>
    private Task<ApiResponse> PostWeekAsync(DateTime monday, int personId, IReadOnlyList<string> cells, IReadOnlyList<bool> holidays) =>
        _api.PostFormAsync("/Staff/schedules", new[]
        {
            new KeyValuePair<string, string>("p_startDay", Iso(monday)),
            new KeyValuePair<string, string>("p_staffs", JsonSerializer.Serialize(
                new[] { new { personId, schedules = StaffScheduleCodec.BuildSchedules(cells, monday) } }, JsonOptions.Default)),
            new KeyValuePair<string, string>("p_rates", StaffScheduleCodec.BuildRates(holidays, monday)),
        }, _session.AccessToken);

    private async Task<StaffScheduleRow> WeekRowAsync(DateTime monday, int personId)
    {
        var response = await _api.GetAsync("/Staff/schedule?p_startDay=" + Iso(monday), _session.AccessToken);
        Assert.That(response.Status, Is.True, response.Error);
        return JsonSerializer.Deserialize<List<StaffScheduleRow>>(response.Response.GetRawText(), JsonOptions.Default)!
            .Single(r => r.PersonId == personId);
    }

    private static ByteArrayContent Jpeg(byte[] bytes)
    {
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        return part;
    }

    /// <summary>POST /Staff/verify as StaffAttendanceViewModel.ConfirmFaceAsync sends it.</summary>
    private async Task<StaffFaceVerify.Verdict> VerifyAsync(int personId, byte[] photo)
    {
        using var content = new MultipartFormDataContent
        {
            { new StringContent(personId.ToString(CultureInfo.InvariantCulture)), "person_id" },
            { Jpeg(photo), "image", "verify.jpg" },
        };
        return StaffFaceVerify.FromResponse(await _api.UploadAsync("/Staff/verify", content, _session.AccessToken));
    }

    // ---- attendance clock ----

    [Test]
    public void Clock_WalksADayWithABreak_AndCountsOvertimeOverTheNetMinutes()
    {
        var staff = new PosStaff { PersonId = 7, FirstName = "Dee", JobType = "F", OtMode = "7H5", ExistsSchedule = true };
        var day = new DateTime(2025, 3, 3);
        var steps = new[]
        {
            (StaffAttendanceClock.InTime, day.AddHours(9)),
            (StaffAttendanceClock.BreakIn, day.AddHours(13)),
            (StaffAttendanceClock.BreakOut, day.AddHours(14)),
            (StaffAttendanceClock.OutTime, day.AddHours(18).AddMinutes(47)),
        };
        foreach (var (field, at) in steps)
        {
            Assert.That(StaffAttendanceClock.NextField(new StaffCardViewModel(staff, Iso(day), allowBreak: true)), Is.EqualTo(field));
            StaffAttendanceClock.Stamp(staff, field, at);
        }
        Assert.That(StaffAttendanceClock.NextField(new StaffCardViewModel(staff, Iso(day), allowBreak: true)), Is.Empty);

        var calc = StaffAttendanceClock.BuildCalc(staff, day.AddHours(18).AddMinutes(47));
        Assert.That(calc.RawWorkingMinutes, Is.EqualTo(587));
        Assert.That(calc.BreakMinutes, Is.EqualTo(60));
        Assert.That(calc.WorkNetMinutes, Is.EqualTo(527));
        Assert.That(calc.ThresholdMinutes, Is.EqualTo(450));
        Assert.That(calc.OverworkMinutes, Is.EqualTo(70), "77 minutes over, floored to 10");
    }

    [Test]
    public void Clock_Rules_NoBreakBoard_PartTime_TwelveHourMode_OpenShift_OtherDay()
    {
        var day = new DateTime(2025, 3, 4);
        var staff = new PosStaff { JobType = "P", OtMode = "12H" };
        StaffAttendanceClock.Stamp(staff, StaffAttendanceClock.InTime, day.AddHours(8));
        Assert.That(StaffAttendanceClock.BuildCalc(staff, day.AddHours(9)).WorkingMinutes, Is.Zero, "an open shift counts nothing");
        Assert.That(StaffAttendanceClock.NextField(new StaffCardViewModel(staff, Iso(day), allowBreak: false)),
            Is.EqualTo(StaffAttendanceClock.OutTime), "without breaks the next tap clocks out");

        StaffAttendanceClock.Stamp(staff, StaffAttendanceClock.OutTime, day.AddHours(21));
        var partTime = StaffAttendanceClock.BuildCalc(staff, day.AddHours(21));
        Assert.That((partTime.WorkNetMinutes, partTime.ThresholdMinutes, partTime.CalcMode, partTime.OverworkMinutes),
            Is.EqualTo((780, 720, "12h", 0)), "part-time staff get no overtime");
        staff.JobType = "F";
        Assert.That(StaffAttendanceClock.BuildCalc(staff, day.AddHours(21)).OverworkMinutes, Is.EqualTo(60));

        // A clock-in of another business day does not count as today's.
        var card = new StaffCardViewModel(staff, Iso(day.AddDays(1)), allowBreak: false);
        Assert.That((card.HasIn, card.HasOut, StaffAttendanceClock.NextField(card)), Is.EqualTo((false, false, StaffAttendanceClock.InTime)));
    }

    [Test]
    public async Task Attendance_PostedAsTheBoardPostsIt_IsReadBackOnTheCard()
    {
        var personId = await AddStaffAsync("Clocky");
        var businessDay = StaffScheduleCodec.BusinessDate(DateTime.Now);
        var monday = StaffScheduleCodec.IsoMonday(businessDay);
        var cells = new string[7];
        Array.Fill(cells, "OFF");
        cells[(businessDay - monday).Days] = "09:00 ~ 18:00";
        Assert.That((await PostWeekAsync(monday, personId, cells, new bool[7])).Status, Is.True);

        var card = new StaffCardViewModel((await StaffAsync(personId))!, Iso(businessDay));
        Assert.That((card.ActionEnabled, card.ScheduleText), Is.EqualTo((true, "09:00 – 18:00")));

        foreach (var (hour, field) in new[] { (9, StaffAttendanceClock.InTime), (18, StaffAttendanceClock.OutTime) })
        {
            Assert.That(StaffAttendanceClock.NextField(card), Is.EqualTo(field));
            var now = businessDay.AddHours(hour);
            StaffAttendanceClock.Stamp(card.Staff, field, now);
            var posted = await _api.PostFormAsync("/staff/pos_attendance", new[]
            {
                new KeyValuePair<string, string>("p_day", Iso(businessDay)),
                new KeyValuePair<string, string>("p_staff", JsonSerializer.Serialize(card.Staff, JsonOptions.Default)),
                new KeyValuePair<string, string>("p_field", field),
                new KeyValuePair<string, string>("p_calc", JsonSerializer.Serialize(StaffAttendanceClock.BuildCalc(card.Staff, now), JsonOptions.Default)),
            }, _session.AccessToken);
            Assert.That(posted.Status, Is.True, posted.Error);
            card = new StaffCardViewModel((await StaffAsync(personId))!, Iso(businessDay));
        }

        Assert.That((card.InText, card.OutText, card.HasOut), Is.EqualTo(("09:00", "18:00", true)));
    }

    // ---- profiles and faces ----

    [Test]
    public async Task Staff_AddedEditedAndResigned()
    {
        var options = SystemOption.CreateDefault();
        var personId = await AddStaffAsync("Edda");
        var added = (await StaffAsync(personId))!;
        Assert.That((added.FirstName, added.JobType, added.OtMode), Is.EqualTo(("Edda", "P", "7H5")));

        var profile = StaffProfile.FromStaff(added, options);
        profile.Phone = "019-8887777";
        profile.JobType = "F";
        profile.OtMode = "12H";
        profile.PaidHoursPerDay = StaffProfile.DefaultPaidHours(profile.OtMode);
        profile.Salary = 2860;
        StaffProfile.ApplySalaryHourPay(profile);
        var edited = await _api.PostFormAsync("/StaffManage", profile.ToFields(), _session.AccessToken);
        Assert.That(edited.Status, Is.True, edited.Error);

        var fresh = StaffProfile.FromStaff((await StaffAsync(personId))!, options);
        Assert.That((fresh.PersonId, fresh.Phone, fresh.JobType, fresh.OtMode, fresh.PaidHoursPerDay, fresh.HourPay),
            Is.EqualTo((personId, "019-8887777", "F", "12H", 11.0, 10.0)), "2860 / (26 × 11) = 10");

        var resigned = await _api.DeleteJsonAsync("/StaffManage",
            new Dictionary<string, object?> { ["p_person_id"] = personId, ["p_resigned"] = Iso(DateTime.Today) },
            _session.AccessToken);
        Assert.That(resigned.Status, Is.True, resigned.Error);
        Assert.That(await StaffAsync(personId), Is.Null);
    }

    [Test]
    public void Profile_Rules_RequiredFields_DefaultsFromOtMode_HourPayFromSalary()
    {
        Assert.That(StaffProfile.Validate("Ann", " "), Is.EqualTo("Name and Phone are required"));
        Assert.That(StaffProfile.Validate("Ann", "012"), Is.Null);

        var options = SystemOption.CreateDefault();
        var profile = StaffProfile.FromStaff(new PosStaff
        {
            PersonId = 3, Name = "Ann", Phone = "012", OtMode = "12h", JobType = "x", Salary = 1950,
            Joined = "2024-03-05T08:00:00", OtXHoliday = 0,
        }, options);
        Assert.That((profile.Name, profile.Phone, profile.OtMode, profile.JobType, profile.PaidHoursPerDay, profile.Joined),
            Is.EqualTo(("Ann", "012", "12H", "P", 11.0, "2024-03-05")));
        Assert.That((profile.HourPay, profile.HourPayAuto), Is.EqualTo((6.82, true)), "1950 / (26 × 11)");
        Assert.That(profile.OtXHoliday, Is.EqualTo(options.OtXHoliday > 0 ? options.OtXHoliday : 3.0), "a zero multiplier keeps the branch value");

        var fields = profile.ToFields().ToDictionary(f => f.Key, f => f.Value);
        Assert.That((fields["p_full_name"], fields["p_paid_hours_per_day"], fields["p_hour_pay"]), Is.EqualTo(("Ann", "11", "6.82")));
    }

    [Test]
    public async Task Face_EnrolledThenVerified_AndRefusedForAPersonWithNone()
    {
        var personId = await AddStaffAsync("Fay");
        byte[] front = [0xFF, 0xD8, 1, 2, 3, 4, 5, 6, 7, 8], left = [0xFF, 0xD8, 9, 9, 9], right = [0xFF, 0xD8, 7, 7, 7];
        using (var content = new MultipartFormDataContent
               {
                   { new StringContent(personId.ToString(CultureInfo.InvariantCulture)), "person_id" },
                   { Jpeg(front), "image_front", "front.jpg" },
                   { Jpeg(left), "image_left", "left.jpg" },
                   { Jpeg(right), "image_right", "right.jpg" },
                   { new StringContent("mfn_v1"), "model_ver" },
                   { new StringContent("POS-1"), "device_id" },
               })
        {
            var enrolled = await _api.UploadAsync("/Staff/enroll", content, _session.AccessToken);
            Assert.That(enrolled.Status, Is.True, enrolled.Error);
        }

        var faces = await _api.GetAsync($"/Staff/face?person_id={personId}", _session.AccessToken);
        Assert.That(Convert.FromBase64String(faces.Response.GetProperty("left").GetString()!), Is.EqualTo(left));

        Assert.That(await VerifyAsync(personId, front), Is.EqualTo(new StaffFaceVerify.Verdict(true, "")));
        var stranger = await VerifyAsync(personId, [0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80, 0x90, 0xA0]);
        Assert.That(stranger.Passed, Is.False);
        StringAssert.EndsWith("/ Threshold: 85%", stranger.Message);

        var none = await VerifyAsync(await AddStaffAsync("Noface"), front);
        Assert.That(none, Is.EqualTo(new StaffFaceVerify.Verdict(false, StaffFaceVerify.ServerError)));
    }

    [Test]
    public void FaceVerdict_Rules_PercentScores_Threshold_SuccessField()
    {
        StaffFaceVerify.Verdict Of(string json) =>
            StaffFaceVerify.Evaluate(true, JsonDocument.Parse(json).RootElement);

        Assert.That(Of("""{"success":true,"score":92,"threshold":85}""").Passed, Is.True, "percent values");
        Assert.That(Of("""{"success":true,"score":0.85}""").Passed, Is.True, "equal to the default threshold passes");
        Assert.That(Of("""{"success":true,"score":0.8449}""").Message,
            Is.EqualTo("Face verification failed. Score: 84% / Threshold: 85%"));
        Assert.That(Of("""{"success":"True","score":1}""").Passed, Is.False, "only \"true\" or \"1\" as text");
        Assert.That(Of("""{"score":0.9}""").Passed, Is.True, "no success field: the outer status decides");
        Assert.That(StaffFaceVerify.Applies(StaffAttendanceClock.BreakIn), Is.False);
        Assert.That(StaffFaceVerify.Applies(StaffAttendanceClock.BreakIn, includeBreak: true), Is.True);
    }

    // ---- weekly schedule ----

    [Test]
    public async Task Schedule_WeekSavedAndReloaded_LocallyAndOnTheServer_AndNotCarriedToTheNextWeek()
    {
        var personId = await AddStaffAsync("Shifty");
        var monday = StaffScheduleCodec.IsoMonday(new DateTime(2025, 6, 11));
        string[] cells = ["09:00 ~ 18:00", "OFF", "", "12:00 ~ 21:00", "09:00 ~ 18:00", "OFF", "OFF"];
        bool[] holidays = [false, false, true, false, false, false, false];

        var dbPath = Path.Combine(TestEnvironment.DataHome, "db_" + Guid.NewGuid().ToString("N"), "sytanor-db.db");
        using var db = new DatabaseService(dbPath, null, null, allowRemoteDownload: false);
        await db.InitializeAsync();
        var local = new LocalPosRepository(db);
        // As StaffScheduleViewModel.BuildLocalRows writes the week: saved twice, kept once.
        var row = new StaffScheduleRow
        {
            PersonId = personId, FirstName = "Shifty", StartDay = Iso(monday),
            Schedules = StaffScheduleCodec.BuildSchedules(["OFF"], monday), Rates = "",
        };
        await local.UpsertStaffSchedulesAsync([row]);
        row.Schedules = StaffScheduleCodec.BuildSchedules(cells, monday);
        row.Rates = StaffScheduleCodec.BuildRates(holidays, monday);
        await local.UpsertStaffSchedulesAsync([row]);
        var cached = await local.GetStaffSchedulesByStartDayAsync(Iso(monday));
        Assert.That(cached, Has.Count.EqualTo(1));
        Assert.That(StaffScheduleCodec.ParseCells(cached[0].Schedules), Is.EqualTo(cells));
        Assert.That(StaffScheduleCodec.ParseHolidays(cached[0].Rates, monday), Is.EqualTo(holidays));

        Assert.That((await PostWeekAsync(monday, personId, cells, holidays)).Status, Is.True);
        var remote = await WeekRowAsync(monday, personId);
        Assert.That(StaffScheduleCodec.ParseCells(remote.Schedules), Is.EqualTo(cells));
        Assert.That(StaffScheduleCodec.ParseHolidays(remote.Rates, monday), Is.EqualTo(holidays));

        var nextMonday = monday.AddDays(7);
        Assert.That(await local.GetStaffSchedulesByStartDayAsync(Iso(nextMonday)), Is.Empty);
        var next = await WeekRowAsync(nextMonday, personId);
        Assert.That(StaffScheduleCodec.ParseCells(next.Schedules), Is.All.Empty);
        Assert.That(StaffScheduleCodec.ParseHolidays(next.Rates, nextMonday), Is.All.False);
        // Last week's holiday rates read against the next week's dates flag nothing.
        Assert.That(StaffScheduleCodec.ParseHolidays(remote.Rates, nextMonday), Is.All.False);
    }

    [Test]
    public void ScheduleCodec_Rules_Cells_Weeks_BusinessDay()
    {
        var monday = new DateTime(2025, 6, 9);
        Assert.That(StaffScheduleCodec.IsoMonday(new DateTime(2025, 6, 15)), Is.EqualTo(monday), "Sunday ends the ISO week");
        Assert.That(StaffScheduleCodec.BusinessDate(new DateTime(2025, 6, 10, 3, 59, 0)), Is.EqualTo(monday));
        Assert.That(StaffScheduleCodec.BusinessDate(new DateTime(2025, 6, 10, 4, 0, 0)), Is.EqualTo(monday.AddDays(1)));

        var wire = StaffScheduleCodec.BuildSchedules(["09:00", "OFF", "10:00~19:30"], monday);
        Assert.That(wire, Is.EqualTo("2025-06-09;2025-06-10,OFF;2025-06-11,10:00,19:30;2025-06-12;2025-06-13;2025-06-14;2025-06-15"));
        Assert.That(StaffScheduleCodec.ParseCells(wire), Is.EqualTo(new[] { "", "OFF", "10:00 ~ 19:30", "", "", "", "" }));
        Assert.That(StaffScheduleCodec.ParseHolidays("2025-06-09,holiday;2025-06-10,1;2025-06-15,H", monday),
            Is.EqualTo(new[] { true, false, false, false, false, false, true }));
        Assert.That(StaffScheduleCodec.TimeOptions(), Has.Count.EqualTo(48).And.Contains("09:00").And.Contains("18:00"));
    }

    // ---- reservations ----

    /// <summary>POST /Reservation as ReservationEditorViewModel.SaveAsync sends a new one.</summary>
    private static KeyValuePair<string, string>[] NewReservation(string day, string hour, string minute, string name, string area) =>
    [
        new("p_sn", "0"), new("p_name", name), new("p_phone", "012-5550000"), new("p_day", day),
        new("p_date", $"{day} {hour}:{minute}:00"), new("p_adults", "2"), new("p_kids", "1"), new("p_memo", ""),
        new("p_option", ""), new("p_area_type", "indoor"), new("p_assigned_area", area), new("p_duration_minutes", "90"),
        new("p_table_choice", "ONE"), new("p_hour", hour), new("p_minute", minute),
    ];

    [Test]
    public async Task Reservation_MadeListedOnItsDayAndMonth_ConfirmedAndDeleted()
    {
        var client = new ReservationClient(_api, _session.AccessToken);
        var date = DateTime.Today.AddDays(400);
        var day = Iso(date);
        var month = date.ToString("yyyy-MM", CultureInfo.InvariantCulture);

        var option = await client.LoadOptionAsync();
        Assert.That((option.Enabled, option.DefaultDurationMinutes), Is.EqualTo((true, 90)));
        var slots = await client.LoadSlotsAsync(day, 2, 1, "indoor", option.DefaultDurationMinutes, "19:00", "ONE", 0);
        Assert.That(slots!.PreferredMatch!.Start, Is.EqualTo(day + " 19:00:00"));

        var (ok, message) = await client.SaveAsync(NewReservation(day, "19", "00", "Rina", slots.PreferredMatch.AssignedArea));
        Assert.That(ok, Is.True, message);
        var record = (await client.LoadDayAsync(day)).Single();
        Assert.That((record.Name, record.DurationMinutes, record.AssignedArea, record.Alarm), Is.EqualTo(("Rina", 90, "INDOOR", 1)));
        Assert.That(new ReservationListRowViewModel(record).TimeText, Is.EqualTo("19:00"));
        Assert.That((await client.LoadMonthCountsAsync(month))[day], Is.EqualTo(1));

        Assert.That((await client.ConfirmAsync(record.Sn, "Success")).ok, Is.True);
        Assert.That(new ReservationListRowViewModel((await client.LoadDayAsync(day)).Single()).StatusText, Is.EqualTo("(CONFIRMED)"));

        Assert.That((await client.UpdateFieldAsync(record.Sn, "deleted", "1")).ok, Is.True);
        Assert.That(await client.LoadDayAsync(day), Is.Empty);
        Assert.That(await client.LoadMonthCountsAsync(month), Does.Not.ContainKey(day));
    }

    [Test]
    public async Task Reservation_ErrorPaths_RefusedSaveGivesTheReason_RefusedLookupIsNull()
    {
        var client = new ReservationClient(_api, _session.AccessToken);
        var day = Iso(DateTime.Today.AddDays(402));

        var nameless = await client.SaveAsync(NewReservation(day, "12", "00", " ", ""));
        Assert.That(nameless, Is.EqualTo((false, "Enter a name")));
        Assert.That(await client.LoadSlotsAsync(day, 0, 0, "indoor", 90, "", "ONE", 0), Is.Null);
    }

    [Test]
    public async Task Alarm_CountsANewReservationOnce()
    {
        var client = new ReservationClient(_api, _session.AccessToken);
        var alarm = new ReservationAlarmState();
        // As MainPosViewModel.RefreshReservationAlarmAsync polls.
        async Task<bool> TickAsync()
        {
            var count = await _api.GetAsync("/reservation/count", _session.AccessToken);
            var last = await _api.GetAsync("/reservation/last", _session.AccessToken);
            return alarm.ApplyTick(count.Status ? count.TotalRows : 0, last.Status ? last.TotalRows : 0);
        }

        Assert.That(await TickAsync(), Is.False, "the first tick sets the baseline");
        Assert.That(alarm.BadgeCount, Is.Zero);
        Assert.That((await client.SaveAsync(NewReservation(Iso(DateTime.Today.AddDays(401)), "18", "00", "Neo", ""))).ok, Is.True);

        Assert.That(await TickAsync(), Is.True);
        Assert.That(alarm.BadgeCount, Is.GreaterThanOrEqualTo(1));
        Assert.That(await TickAsync(), Is.False, "the same reservation rings once");
        Assert.That(alarm.BadgeCount, Is.GreaterThanOrEqualTo(1), "the badge stays until seen");

        alarm.ConfirmSeen();
        Assert.That(alarm.BadgeCount, Is.Zero);
        Assert.That(await TickAsync(), Is.False);
    }
}
