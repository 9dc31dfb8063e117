/*
 * Backs a staff add/edit form. The constructor treats a staff with a positive PersonId as an edit,
 * builds a StaffProfile from that staff or a blank one, and copies its values into raw text
 * fields. Most setters only store text. Salary and hourly pay write through to the profile at
 * once, and the gender, job type, OT mode and OT pay commands change the profile directly.
 * SaveAsync validates name and phone, copies every field back into the profile, posts it to
 * "/StaffManage", and raises RequestClose(true) only when the response reports success.
 */
using System;
using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class StaffEditViewModel : ViewModelBase
{
    private readonly RestApiService _api;
    private readonly string _token;
    private readonly StaffProfile _profile;
    /// <summary>
    /// Set once in the constructor; it chooses the StaffProfile factory and the Title.
    /// </summary>
    private readonly bool _isEdit;
    /// <summary>
    /// True while a save is in flight; SaveCommand's CanExecute reads it to block a second submit.
    /// </summary>
    private bool _saving;

    // Text fields bound to the form. We keep the raw strings so the user
    // can type partial numbers ("1", "1.", "") without fighting validation.
    private string _name;
    private string _phone;
    private string _icNumber;
    private string _role;
    private string _bankInfo;
    private string _salaryText;
    private string _hourPayText;
    private string _paidHoursText;
    private string _otXNormalText;
    private string _otXWeekendText;
    private string _otXRestDayText;
    private string _otXHolidayText;
    /// <summary>
    /// Null when the profile's Joined text does not parse; saving writes null back as an empty
    /// string.
    /// </summary>
    private DateTime? _joinedDate;
    private string _status = "";

    public StaffEditViewModel(RestApiService api, string token, SystemOption options, PosStaff staff)
    {
        _api = api;
        _token = token;
        // A null staff or a PersonId of zero or less opens the form as a new record.
        _isEdit = staff != null && staff.PersonId > 0;
        _profile = _isEdit ? StaffProfile.FromStaff(staff, options) : StaffProfile.ForAdd(options);

        _name = _profile.Name;
        _phone = _profile.Phone;
        _icNumber = _profile.IcNumber;
        _role = _profile.Role;
        _bankInfo = _profile.BankInfo;
        // Num turns zero into an empty string, so an unset salary shows a blank box rather than
        // "0".
        _salaryText = Num(_profile.Salary);
        _hourPayText = Num(_profile.HourPay);
        _paidHoursText = Num(_profile.PaidHoursPerDay);
        _otXNormalText = Num(_profile.OtXNormal);
        _otXWeekendText = Num(_profile.OtXWeekend);
        _otXRestDayText = Num(_profile.OtXRestDay);
        _otXHolidayText = Num(_profile.OtXHoliday);
        // Parsed with the invariant culture. Empty or unparseable text gives null, leaving the
        // date picker empty.
        _joinedDate = DateTime.TryParse(_profile.Joined, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : (DateTime?)null;

        // Command parameters arrive as strings. ParseInt maps anything non-numeric to 0, which
        // SetGender then stores as 0.
        SetGenderCommand = new RelayCommand<string>(value => SetGender(ParseInt(value)));
        SetJobTypeCommand = new RelayCommand<string>(SetJobType);
        SetOtModeCommand = new RelayCommand<string>(SetOtMode);
        SetOtPayCommand = new RelayCommand<string>(value => SetOtPay(ParseInt(value)));
        // The Task from SaveAsync is dropped, because SaveAsync catches its own exceptions. The
        // button disables once SaveAsync raises RaiseCanExecuteChanged.
        SaveCommand = new RelayCommand(() => SaveAsync(), () => !_saving);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }

    /// <summary>Host closes the dialog. The bool mirrors WPF's DialogResult:
    /// true = saved, false = cancelled.</summary>
    public event Action<bool> RequestClose;

    // ---- Display ----
    public string Title => _isEdit ? "Staff Profile" : "New Staff";
    public string Subtitle => "Fill in only what you need. You can edit later.";

    public bool IsMale => _profile.Gender == 0;
    public bool IsFemale => _profile.Gender == 1;
    public bool IsFullTime => _profile.JobType == "F";
    public bool IsPartTime => _profile.JobType == "P";
    public bool IsOt75 => _profile.OtMode == "7H5";
    public bool IsOt12 => _profile.OtMode == "12H";
    public bool IsOtPayOn => _profile.OtPayDisabled == 0;
    public bool IsOtPayOff => _profile.OtPayDisabled == 1;
    public bool HourPayAuto => _profile.HourPayAuto;
    /// <summary>
    /// Recomputed from the current text on each read, with unparseable text counting as 0. The
    /// SalaryText setter raises its change.
    /// </summary>
    public string DailyRateText =>
        StaffProfile.DailyRate(ParseDouble(SalaryText)).ToString("0.00", CultureInfo.InvariantCulture);

    // ---- Bound form properties ----
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Phone
    {
        get => _phone;
        set => SetProperty(ref _phone, value);
    }

    public string IcNumber
    {
        get => _icNumber;
        set => SetProperty(ref _icNumber, value);
    }

    public string Role
    {
        get => _role;
        set => SetProperty(ref _role, value);
    }

    public string BankInfo
    {
        get => _bankInfo;
        set => SetProperty(ref _bankInfo, value);
    }

    public DateTime? JoinedDate
    {
        get => _joinedDate;
        set => SetProperty(ref _joinedDate, value);
    }

    // SalaryText drives the auto-computed hourly pay so it never silently
    // drifts out of sync when only salary changes.
    public string SalaryText
    {
        get => _salaryText;
        set
        {
            // Runs only when the text actually changes. Text that fails to parse becomes a salary
            // of 0. The hourly box is rewritten only while HourPayAuto is still on, so a
            // hand-typed hourly pay survives later salary edits.
            if (SetProperty(ref _salaryText, value))
            {
                _profile.Salary = ParseDouble(value);
                StaffProfile.ApplySalaryHourPay(_profile);
                if (_profile.HourPayAuto)
                {
                    // Writes the backing field and raises the change by hand. Going through the
                    // HourPayText setter would switch HourPayAuto off.
                    _hourPayText = Num(_profile.HourPay);
                    RaisePropertyChanged(nameof(HourPayText));
                }
                RaisePropertyChanged(nameof(HourPayAuto));
                RaisePropertyChanged(nameof(DailyRateText));
            }
        }
    }

    // Typing hourly pay manually switches HourPayAuto off.
    public string HourPayText
    {
        get => _hourPayText;
        set
        {
            if (SetProperty(ref _hourPayText, value))
            {
                _profile.HourPay = ParseDouble(value);
                // Any edit, even clearing the box, turns auto off, and nothing in this class turns
                // it back on. After that, SalaryText no longer overwrites hourly pay.
                _profile.HourPayAuto = false;
                RaisePropertyChanged(nameof(HourPayAuto));
            }
        }
    }

    /// <summary>
    /// Paid hours and the four OT multipliers stay text only until SaveAsync parses them into the
    /// profile.
    /// </summary>
    public string PaidHoursText
    {
        get => _paidHoursText;
        set => SetProperty(ref _paidHoursText, value);
    }

    public string OtXNormalText
    {
        get => _otXNormalText;
        set => SetProperty(ref _otXNormalText, value);
    }

    public string OtXWeekendText
    {
        get => _otXWeekendText;
        set => SetProperty(ref _otXWeekendText, value);
    }

    public string OtXRestDayText
    {
        get => _otXRestDayText;
        set => SetProperty(ref _otXRestDayText, value);
    }

    public string OtXHolidayText
    {
        get => _otXHolidayText;
        set => SetProperty(ref _otXHolidayText, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public RelayCommand<string> SetGenderCommand { get; }
    public RelayCommand<string> SetJobTypeCommand { get; }
    public RelayCommand<string> SetOtModeCommand { get; }
    public RelayCommand<string> SetOtPayCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    private void SetGender(int gender)
    {
        // Any value other than 1 becomes 0, so Gender only ever holds 0 or 1 here.
        _profile.Gender = gender == 1 ? 1 : 0;
        RaisePropertyChanged(nameof(IsMale));
        RaisePropertyChanged(nameof(IsFemale));
    }

    private void SetJobType(string value)
    {
        _profile.JobType = StaffProfile.NormJobType(value);
        RaisePropertyChanged(nameof(IsFullTime));
        RaisePropertyChanged(nameof(IsPartTime));
    }

    private void SetOtMode(string value)
    {
        _profile.OtMode = StaffProfile.NormOtMode(value);
        // Switching OT mode switches the default paid hours with it; the user
        // can still override the typed value afterwards.
        _profile.PaidHoursPerDay = StaffProfile.DefaultPaidHours(_profile.OtMode);
        // Uses the public setter so the bound box refreshes. No flag records a manual edit, so
        // picking an OT mode again replaces typed hours with the default.
        PaidHoursText = Num(_profile.PaidHoursPerDay);
        RaisePropertyChanged(nameof(IsOt75));
        RaisePropertyChanged(nameof(IsOt12));
    }

    private void SetOtPay(int value)
    {
        // Clamped to 0 or 1 in the same way as gender; 1 means OT pay is disabled, as IsOtPayOff
        // shows.
        _profile.OtPayDisabled = value == 1 ? 1 : 0;
        RaisePropertyChanged(nameof(IsOtPayOn));
        RaisePropertyChanged(nameof(IsOtPayOff));
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // A non-null result is an error message. It is shown in Status and nothing is sent.
        var err = StaffProfile.Validate(Name, Phone);
        if (err != null)
        {
            Status = err;
            return;
        }

        // Guards against a direct invocation while a save is already running, since CanExecute
        // alone does not stop one.
        if (_saving) return;
        _saving = true;
        SaveCommand.RaiseCanExecuteChanged();
        Status = "Saving...";
        try
        {
            _profile.Name = Name;
            _profile.Phone = Phone;
            _profile.IcNumber = IcNumber;
            _profile.Role = Role;
            _profile.BankInfo = BankInfo;
            // Stored as yyyy-MM-dd in the invariant culture, or as an empty string when no date is
            // picked.
            _profile.Joined = JoinedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            // Each number is re-parsed from its text here, so unparseable input is saved as 0 (for
            // example, a salary of "abc" becomes 0).
            _profile.Salary = ParseDouble(SalaryText);
            _profile.HourPay = ParseDouble(HourPayText);
            _profile.PaidHoursPerDay = ParseDouble(PaidHoursText);
            _profile.OtXNormal = ParseDouble(OtXNormalText);
            _profile.OtXWeekend = ParseDouble(OtXWeekendText);
            _profile.OtXRestDay = ParseDouble(OtXRestDayText);
            _profile.OtXHoliday = ParseDouble(OtXHolidayText);

            // ConfigureAwait(true) resumes on the captured context, so Status and RequestClose are
            // updated back on the UI thread.
            var response = await _api.PostFormAsync("/StaffManage", _profile.ToFields(), _token).ConfigureAwait(true);
            if (!response.Status)
            {
                // A blank server error is replaced with a generic message.
                Status = string.IsNullOrWhiteSpace(response.Error) ? "Save failed" : response.Error;
                return;
            }

            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            // The user sees a generic message; the exception text goes only to the log.
            Status = "Save failed";
            AppLog.Error("[Staff] save: " + ex.Message);
        }
        finally
        {
            // Reached after success, server failure or exception, so Save is always re-enabled. A
            // validation failure returns before the try block and never sets the flag.
            _saving = false;
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;

    /// <summary>
    /// NumberStyles.Any accepts thousands separators and signs. Under the invariant culture "1,200"
    /// parses to 1200; failure yields 0.
    /// </summary>
    private static double ParseDouble(string value) =>
        double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Formats with at most two decimals and drops trailing zeros: 3.0 becomes "3" and 12.5 stays
    /// "12.5". Zero becomes "".
    /// </summary>
    private static string Num(double value) => value == 0 ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);
}
