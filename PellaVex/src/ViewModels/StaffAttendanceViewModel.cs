/*
 * Drives the staff attendance screen. LoadAsync fetches the staff list from /Staff and rebuilds
 * Rows as card view models for the current business day. The clock, edit, face-enrollment and
 * resign commands each act on one card and reload the list after they succeed. An admin flag gates
 * the management commands: changing it re-evaluates their CanExecute, and each handler checks the
 * flag again before acting. Clocking picks the next field, may verify the face through a camera
 * upload, stamps the staff record with a single timestamp and posts it with a calculation. Results
 * and errors are reported through Notice.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using PellaVex;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>Staff management tab — role tabs + today's attendance log + admin lock.</summary>
public sealed class StaffAttendanceViewModel : ViewModelBase
{
    private readonly RestApiService _api;
    private readonly SessionService _session;
    private readonly SystemOption _options;
    /// <summary>
    /// AddStaffCommand's predicate reads this field directly, while the other gated commands read
    /// AdminUnlocked. Both give the same value.
    /// </summary>
    private bool _adminUnlocked;
    private string _notice = "";

    public StaffAttendanceViewModel(RestApiService api, SessionService session, SystemOption options, Action? openSchedule = null)
    {
        _api = api;
        _session = session;
        _options = options;
        // This only raises RequestClose. Nothing in this class closes a window itself.
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
        UnlockCommand = new RelayCommand(Unlock);
        CalendarCommand = new RelayCommand(() =>
        {
            // Without a schedule callback, the button only sets Notice.
            if (openSchedule != null) { openSchedule(); return; }
            Notice = "Staffs schedule. FIELD TEST REQUIRED.";
        });
        AddStaffCommand = new RelayCommand(OnAddStaff, () => _adminUnlocked);
        // ClockCommand has no CanExecute predicate, so it works while the admin lock is on. The
        // returned task is discarded, and ClockAsync reports its own failures through Notice.
        ClockCommand = new RelayCommand<StaffCardViewModel>(row => _ = ClockAsync(row));
        MoreCommand = new RelayCommand<StaffCardViewModel>(OnMore, _ => AdminUnlocked);
        EditStaffCommand = new RelayCommand<StaffCardViewModel>(row => _ = EditStaffAsync(row), _ => AdminUnlocked);
        EnrollFaceCommand = new RelayCommand<StaffCardViewModel>(OnEnrollFace, _ => AdminUnlocked);
        ResignStaffCommand = new RelayCommand<StaffCardViewModel>(row => _ = ResignStaffAsync(row), _ => AdminUnlocked);
    }

    /// <summary>Raised by the close and lock buttons. The code behind fades, then closes the window.</summary>
    public event Action? RequestClose;

    public RelayCommand CloseCommand { get; }
    public RelayCommand UnlockCommand { get; }
    public RelayCommand CalendarCommand { get; }
    public RelayCommand AddStaffCommand { get; }
    public RelayCommand<StaffCardViewModel> ClockCommand { get; }

    /// <summary>⋯ opens the Edit/Face/Resign menu — admin lock required.</summary>
    public RelayCommand<StaffCardViewModel> MoreCommand { get; }

    public RelayCommand<StaffCardViewModel> EditStaffCommand { get; }
    public RelayCommand<StaffCardViewModel> EnrollFaceCommand { get; }
    public RelayCommand<StaffCardViewModel> ResignStaffCommand { get; }
    public ObservableCollection<StaffCardViewModel> Rows { get; } = new();

    public bool AdminUnlocked
    {
        get => _adminUnlocked;
        private set
        {
            // SetProperty returns true only on an actual change, so the lock label and command
            // re-evaluation run only on a real lock or unlock.
            if (SetProperty(ref _adminUnlocked, value))
            {
                RaisePropertyChanged(nameof(LockLabel));
                AddStaffCommand.RaiseCanExecuteChanged();
                MoreCommand.RaiseCanExecuteChanged();
                EditStaffCommand.RaiseCanExecuteChanged();
                EnrollFaceCommand.RaiseCanExecuteChanged();
                ResignStaffCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string LockLabel => AdminUnlocked ? "🔓" : "🔒";

    /// <summary>Shown in the subtitle slot when the list cannot be loaded.</summary>
    public string Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    /// <summary>
    /// Neither property is raised when Rows changes, so every path that changes Rows must call
    /// RaiseRows afterwards.
    /// </summary>
    public bool HasRows => Rows.Count > 0;
    public bool NoRows => Rows.Count == 0;

    public async Task LoadAsync()
    {
        try
        {
            var response = await _api.GetAsync("/Staff", _session.AccessToken);
            // Rows is cleared only after the request returns, so the old cards stay visible while
            // it is pending. A failed response still leaves the list empty, with the error shown
            // in Notice.
            Rows.Clear();
            if (!response.Status)
            {
                Notice = string.IsNullOrWhiteSpace(response.Error) ? "Failed to load staff." : response.Error;
                RaiseRows();
                return;
            }

            // The business day is computed once per load, so every card gets the same day even if
            // the loop runs past 04:00.
            var day = StaffBusinessDay();
            foreach (var staff in ParseStaffs(response.Response))
                Rows.Add(new StaffCardViewModel(staff, day, _options.StaffDefaultBreakMinutes > 0));

            Notice = "";
            RaiseRows();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[Staff] list load: " + ex.Message);
            RaiseRows();
        }
    }

    private void Unlock()
    {
        // Pressing the lock while unlocked relocks it without a prompt. Only unlocking asks for
        // the password.
        if (AdminUnlocked)
        {
            AdminUnlocked = false;
            return;
        }
        var prompt = new Views.TextPromptWindow("Admin Lock", "Password", "", isPassword: true);
        // The branch's POS password unlocks, as it does for the cash drawer.
        if (DialogChrome.Show(prompt) == true && PosPassword.Matches(prompt.Result, _session.CurrentBranch?.Pospw))
            AdminUnlocked = true;
        else
            Notice = "Admin lock";
    }

    private async Task ClockAsync(StaffCardViewModel? row)
    {
        // A null row or a card with actions disabled returns silently, without touching Notice.
        if (row == null || !row.ActionEnabled) return;
        var field = StaffAttendanceClock.NextField(row);
        // An empty field name means the card has no further clock step.
        if (field.Length == 0)
        {
            Notice = "Already clocked out";
            return;
        }
        // Face verification runs before anything is stamped, so a cancel or failed match leaves
        // row.Staff unchanged.
        if (!await ConfirmFaceAsync(row, field)) return;

        // One instant end to end: stamp the DTO from it, seed the calc off the DTO it produces, so
        // the displayed hour and the amount can never come from two different clock readings.
        var now = DateTime.Now;
        // Stamp changes row.Staff in place before the post. If the post throws, no reload happens
        // and the card keeps the stamped record.
        StaffAttendanceClock.Stamp(row.Staff, field, now);
        var calc = StaffAttendanceClock.BuildCalc(row.Staff, now);
        // The day is taken after stamping. At 03:59 it is still the previous day's date, even
        // though now is already the next calendar day.
        var day = StaffBusinessDay();
        try
        {
            var result = await _api.PostFormAsync("/staff/pos_attendance", new[]
                {
                    new KeyValuePair<string, string>("p_day", day),
                    new KeyValuePair<string, string>("p_staff", JsonSerializer.Serialize(row.Staff, JsonOptions.Default)),
                    new KeyValuePair<string, string>("p_field", field),
                    new KeyValuePair<string, string>("p_calc", JsonSerializer.Serialize(calc, JsonOptions.Default))
                }, _session.AccessToken);
            // A failed status with a blank error is shown as "Attendance queued". The list reloads
            // whether or not the status is true.
            Notice = result.Status
                ? StaffAttendanceClock.Toast(field, row.Name)
                : (string.IsNullOrWhiteSpace(result.Error) ? "Attendance queued" : result.Error);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[Staff] clock: " + ex.Message);
        }
    }

    private void OnMore(StaffCardViewModel? row)
    {
        // When unlocked with a row, this handler does nothing, so opening the menu is left to the
        // view.
        if (!StaffMoreMenu.CanOpen(AdminUnlocked) || row == null) Notice = "Admin lock";
    }

    /// <summary>New staff — opens an empty profile.</summary>
    private void OnAddStaff()
    {
        if (!StaffMoreMenu.CanOpen(AdminUnlocked)) { Notice = "Admin lock"; return; }
        OpenProfile(null);
    }

    /// <summary>Edit — re-reads /Staff for the latest record, then opens the profile.</summary>
    private async Task EditStaffAsync(StaffCardViewModel? row)
    {
        if (!StaffMoreMenu.CanOpen(AdminUnlocked) || row == null) { Notice = "Admin lock"; return; }
        var staff = row.Staff;
        try
        {
            // The fetch is best effort. Any exception is only logged as a warning, and the profile
            // still opens with the card's own record.
            var response = await _api.GetAsync("/Staff", _session.AccessToken);
            if (response.Status)
            {
                // The record is matched by PersonId. If no match is found, the card's copy is
                // edited instead.
                var fresh = ParseStaffs(response.Response)
                    .FirstOrDefault(x => x.PersonId == row.Staff.PersonId);
                if (fresh != null) staff = fresh;
            }
        }
        catch (Exception ex) { AppLog.Warn("[Staff] fetch for edit: " + ex.Message); }
        OpenProfile(staff);
    }

    /// <summary>Update Face Photo — opens the face enrollment window; reloads the list when saved.</summary>
    private void OnEnrollFace(StaffCardViewModel? row)
    {
        if (!StaffMoreMenu.CanOpen(AdminUnlocked) || row == null) { Notice = "Admin lock"; return; }
        var win = new Views.StaffFaceEnrollWindow(new StaffFaceEnrollViewModel(_api, _session.AccessToken, row.Staff));
        if (DialogChrome.Show(win) == true)
        {
            Notice = "Saved successfully.";
            // The reload is not awaited, so Notice shows before the list refreshes.
            _ = LoadAsync();
        }
    }

    /// <summary>Opens the staff profile editor; reloads the list when saved.</summary>
    private void OpenProfile(PosStaff? staff)
    {
        // A null staff gives an empty profile, which is how OnAddStaff creates a new staff member.
        var win = new Views.StaffEditWindow(
            new StaffEditViewModel(_api, _session.AccessToken, _options, staff));
        if (DialogChrome.Show(win) == true)
        {
            Notice = "Staff saved";
            _ = LoadAsync();
        }
    }

    /// <summary>Resign — confirm, then DELETE /StaffManage with p_resigned.</summary>
    private async Task ResignStaffAsync(StaffCardViewModel? row)
    {
        if (!StaffMoreMenu.CanOpen(AdminUnlocked) || row == null) { Notice = "Admin lock"; return; }
        if (!ConfirmDialog.Ask(StaffMoreMenu.ResignConfirmText(), "ATTENDANCE MANAGEMENT", "Yes", "No")) return;
        try
        {
            // This uses the calendar date, not StaffBusinessDay. At 02:00 it records today's date,
            // while the attendance day would still be yesterday.
            var resigned = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var result = await _api.DeleteJsonAsync("/StaffManage",
                new Dictionary<string, object?> { ["p_person_id"] = row.Staff.PersonId, ["p_resigned"] = resigned },
                _session.AccessToken);
            if (!result.Status)
            {
                Notice = string.IsNullOrWhiteSpace(result.Error) ? "Failed." : result.Error;
                return;
            }
            Notice = "Deactivated.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[Staff] resign: " + ex.Message);
        }
    }

    /// <summary>Camera face verification before a clock action, with the self-timer. Skipped when it
    /// does not apply, when face recognition is off, or when offline.</summary>
    private async Task<bool> ConfirmFaceAsync(StaffCardViewModel row, string field)
    {
        // Returning true passes the clock action without the camera. GetIsNetworkAvailable only
        // reports that some network interface is up, not that the server can be reached.
        if (!StaffFaceVerify.Applies(field, _options.UseFaceRecognitionBreak)
            || !_options.UseFaceRecognition
            || !NetworkInterface.GetIsNetworkAvailable())
            return true;

        var bytes = Views.StaffCameraWindow.Ask(StaffFaceVerify.CameraTitle(field), autoCapture: true);
        // A null or empty capture counts as a cancel and blocks the clock action.
        if (bytes == null || bytes.Length <= 0)
        {
            Notice = "Camera use was cancelled.";
            return false;
        }

        try
        {
            using var content = new MultipartFormDataContent();
            // The person id is written with the invariant culture, so the digits never take
            // locale-specific formatting.
            content.Add(new StringContent(row.Staff.PersonId.ToString(CultureInfo.InvariantCulture)), "person_id");
            content.Add(ImagePart(bytes), "image", "verify.jpg");
            // The using declaration disposes the multipart content, and with it the image stream,
            // once this method returns.
            var response = await _api.UploadAsync("/Staff/verify", content, _session.AccessToken);
            // Only verdict.Passed decides the result. The message is shown only on a failed match.
            var verdict = StaffFaceVerify.FromResponse(response);
            if (!verdict.Passed)
            {
                Notice = verdict.Message;
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception blocks the clock action instead of letting it through. The user sees a
            // generic message and the details go to the log.
            Notice = "Face verification server error";
            AppLog.Error("[Staff] verify: " + ex.Message);
            return false;
        }
    }

    private static StreamContent ImagePart(byte[] bytes)
    {
        // The MemoryStream is owned by the StreamContent and is disposed along with the enclosing
        // multipart content.
        var content = new StreamContent(new System.IO.MemoryStream(bytes));
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        return content;
    }

    private void RaiseRows()
    {
        RaisePropertyChanged(nameof(HasRows));
        RaisePropertyChanged(nameof(NoRows));
    }

    /// <summary>The attendance business day — before 04:00 it is still the previous day.</summary>
    private static string StaffBusinessDay()
    {
        var now = DateTime.Now;
        // At 03:30 this returns the previous day's date; from 04:00 onward it returns the current
        // date.
        if (now.Hour < 4)
            now = now.AddDays(-1);
        return now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static List<PosStaff> ParseStaffs(JsonElement response)
    {
        // A non-array response, such as an object or null, yields an empty list. LoadAsync then
        // shows no rows with an empty Notice.
        if (response.ValueKind != JsonValueKind.Array) return new List<PosStaff>();
        return JsonSerializer.Deserialize<List<PosStaff>>(response.GetRawText(), JsonOptions.Default)
               ?? new List<PosStaff>();
    }
}
