/*
 * Drives a weekly shift grid where each staff member has seven day cells and each day header has a
 * holiday flag. The grid for the chosen week is shown from the local repository first, then the
 * remote schedule rebuilds it and is cached locally. Cells are filled by painting the selected
 * time template onto a cell, a day column or every column. Saving writes locally before posting
 * remotely. Templates live in a JSON file next to the app and always include "OFF".
 */
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PellaVex.ViewModels;

/// <summary>Staff weekly schedule: Local-first SQLite + optional remote POST.</summary>
public sealed class StaffScheduleViewModel : ViewModelBase
{
    /// <summary>
    /// File name resolved through AppPaths; holds the template texts as a JSON string array, in
    /// display order.
    /// </summary>
    public const string TimesFile = "staff-schedule-times.json";

    private readonly RestApiService _api;
    private readonly SessionService _session;
    private readonly LocalPosRepository _local;
    private readonly SystemOption _options;

    /// <summary>
    /// Any day in the viewed week; _monday is derived from it and is the week key for every load,
    /// copy and save.
    /// </summary>
    private DateTime _anchor;
    private DateTime _monday;
    private bool _busy;
    /// <summary>
    /// Text painted into cells by Touch and ApplyColumn; kept in step with the IsSelected flags on
    /// Templates.
    /// </summary>
    private string _selectedTemplate = "OFF";
    private bool _fillEmptyOnly = true;
    private string _notice = "";

    public StaffScheduleViewModel(
        RestApiService api,
        SessionService session,
        LocalPosRepository local,
        SystemOption options,
        DateTime? anchorDay = null)
    {
        _api = api;
        _session = session;
        _local = local;
        _options = options;
        // Time of day is dropped so the Monday derived next is a pure date.
        _anchor = (anchorDay ?? DateTime.Today).Date;
        _monday = StaffScheduleCodec.IsoMonday(_anchor);

        SettingsLang = UiText.LoadSavedLang();
        // Only commands that start loading, saving or bulk edits check Busy; Touch, column fill,
        // holiday toggle and template commands stay usable during a load.
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
        PrevWeekCommand = new RelayCommand(() => ShiftWeek(-7), () => !Busy);
        NextWeekCommand = new RelayCommand(() => ShiftWeek(7), () => !Busy);
        ApplyAllCommand = new RelayCommand(ApplyAllDays, () => !Busy);
        CopyLastWeekCommand = new RelayCommand(() => CopyLastWeekAsync(), () => !Busy);
        ClearCommand = new RelayCommand(ClearAll, () => !Busy);
        CreateTimeCommand = new RelayCommand(CreateTime, () => !Busy);
        SaveCommand = new RelayCommand(() => SaveAsync(), () => !Busy);
        TouchCommand = new RelayCommand<StaffScheduleCellViewModel>(Touch);
        ApplyColumnCommand = new RelayCommand<StaffScheduleDayHeaderViewModel>(ApplyColumn);
        ToggleHolidayCommand = new RelayCommand<StaffScheduleDayHeaderViewModel>(ToggleHoliday);
        SelectTemplateCommand = new RelayCommand<StaffScheduleTemplateViewModel>(SelectTemplate);
        DeleteTemplateCommand = new RelayCommand<StaffScheduleTemplateViewModel>(DeleteTemplate);

        // Templates are loaded before any week data, so a template is selected by the time cells
        // can be touched; the schedule itself is fetched only when LoadAsync is called.
        LoadTemplates();
        RefreshWeek();
    }

    public event Action? RequestClose;

    public string SettingsLang { get; }
    public double OtXHoliday => _options.OtXHoliday;

    public ObservableCollection<StaffScheduleStaffViewModel> Staffs { get; } = new();
    public ObservableCollection<StaffScheduleDayHeaderViewModel> Days { get; } = new();
    public ObservableCollection<StaffScheduleTemplateViewModel> Templates { get; } = new();

    public RelayCommand CloseCommand { get; }
    public RelayCommand PrevWeekCommand { get; }
    public RelayCommand NextWeekCommand { get; }
    public RelayCommand ApplyAllCommand { get; }
    public RelayCommand CopyLastWeekCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand CreateTimeCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand<StaffScheduleCellViewModel> TouchCommand { get; }
    public RelayCommand<StaffScheduleDayHeaderViewModel> ApplyColumnCommand { get; }
    public RelayCommand<StaffScheduleDayHeaderViewModel> ToggleHolidayCommand { get; }
    public RelayCommand<StaffScheduleTemplateViewModel> SelectTemplateCommand { get; }
    public RelayCommand<StaffScheduleTemplateViewModel> DeleteTemplateCommand { get; }

    public bool FillEmptyOnly
    {
        get => _fillEmptyOnly;
        set => SetProperty(ref _fillEmptyOnly, value);
    }

    public string WeekLabel =>
        StaffScheduleCodec.FormatDay(_monday, 0, "dd MMM")
        + " ~ "
        + StaffScheduleCodec.FormatDay(_monday, 6, "dd MMM");

    public string Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // SetProperty reports whether the value changed, so CanExecute is re-queried only on a
            // real transition.
            if (!SetProperty(ref _busy, value))
                return;
            PrevWeekCommand.RaiseCanExecuteChanged();
            NextWeekCommand.RaiseCanExecuteChanged();
            ApplyAllCommand.RaiseCanExecuteChanged();
            CopyLastWeekCommand.RaiseCanExecuteChanged();
            ClearCommand.RaiseCanExecuteChanged();
            CreateTimeCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public async Task LoadAsync() => await LoadWeekAsync().ConfigureAwait(true);

    private void ShiftWeek(int days)
    {
        _anchor = _anchor.AddDays(days);
        _monday = StaffScheduleCodec.IsoMonday(_anchor);
        RefreshWeek();
        // The rows stay for the local overlay, but last week's shifts must not stand (and be
        // saved) under the new week.
        ClearAll();
        // Fire-and-forget; errors are handled inside LoadWeekAsync, which sets Notice and Busy
        // itself.
        _ = LoadWeekAsync();
    }

    /// <summary>
    /// Rebuilds the seven headers from _monday, so holiday flags from the previous week are dropped
    /// until a load reapplies them. Index 5 and index 6 (Saturday and Sunday counted from Monday)
    /// get the two extra flags set to true.
    /// </summary>
    private void RefreshWeek()
    {
        var names = new[]
        {
            UiText.T(SettingsLang, "COMMON.mon"),
            UiText.T(SettingsLang, "COMMON.tue"),
            UiText.T(SettingsLang, "COMMON.wed"),
            UiText.T(SettingsLang, "COMMON.thu"),
            UiText.T(SettingsLang, "COMMON.fri"),
            UiText.T(SettingsLang, "COMMON.sat"),
            UiText.T(SettingsLang, "COMMON.sun"),
        };
        Days.Clear();
        for (var i = 0; i < 7; i++)
        {
            Days.Add(new StaffScheduleDayHeaderViewModel(
                i,
                StaffScheduleCodec.FormatDay(_monday, i, "dd MMM"),
                names[i],
                i == 5,
                i == 6));
        }

        RaisePropertyChanged(nameof(WeekLabel));
    }

    private async Task LoadWeekAsync()
    {
        var startDay = StaffScheduleCodec.FormatDay(_monday, 0, "yyyy-MM-dd");
        Busy = true;
        try
        {
            try
            {
                // The local overlay applies only when staff rows already exist from an earlier
                // remote load; on the very first load Staffs is empty and the grid comes from the
                // server alone.
                var localRows = await _local.GetStaffSchedulesByStartDayAsync(startDay).ConfigureAwait(true);
                if (localRows.Count > 0 && Staffs.Count > 0)
                    ApplyLocal(localRows);
            }
            catch (Exception ex)
            {
                // A local read failure is logged and the remote load still goes ahead.
                AppLog.Warn("[Schedule] local load: " + ex.Message);
            }

            var response = await _api.GetAsync(
                "/Staff/schedule?p_startDay=" + startDay,
                _session.AccessToken).ConfigureAwait(true);

            if (!response.Status)
            {
                Notice = string.IsNullOrWhiteSpace(response.Error) ? "Failed" : response.Error!;
                // On a remote failure the local overlay stays on screen and nothing is written to
                // the cache.
                return;
            }

            // ApplyRemote replaces the staff list, so the remote result wins over the local
            // overlay applied above.
            var rows = ParseRows(response.Response);
            ApplyRemote(rows);
            Notice = "";
            try
            {
                // The cache is rebuilt from the grid just shown, so it holds exactly what the
                // server returned for this week.
                await _local.UpsertStaffSchedulesAsync(BuildLocalRows(startDay)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Schedule] local cache: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[Schedule] load: " + ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    private void ApplyLocal(IReadOnlyList<StaffScheduleRow> rows)
    {
        // ToDictionary throws on a duplicate PersonId; LoadWeekAsync catches it as a local-load
        // warning.
        var byPerson = rows.ToDictionary(x => x.PersonId);
        foreach (var staff in Staffs)
        {
            // Staff with no local row keep whatever text their cells already hold.
            if (!byPerson.TryGetValue(staff.PersonId, out var row))
                continue;
            var cells = StaffScheduleCodec.ParseCells(row.Schedules);
            for (var d = 0; d < 7; d++)
                staff.Days[d].Text = cells[d];
        }

        // Holiday flags are taken from the first row only, since every row saved by BuildLocalRows
        // carries the same rates.
        if (rows.Count > 0)
            ApplyHolidays(StaffScheduleCodec.ParseHolidays(rows[0].Rates, _monday));
    }

    private void ApplyRemote(IReadOnlyList<StaffScheduleRow> rows)
    {
        Staffs.Clear();
        foreach (var row in rows)
        {
            // A blank first name shows the id instead, e.g. PersonId 42 becomes "#42".
            var name = string.IsNullOrWhiteSpace(row.FirstName) ? "#" + row.PersonId : row.FirstName;
            Staffs.Add(new StaffScheduleStaffViewModel(
                row.PersonId,
                name,
                StaffScheduleCodec.ParseCells(row.Schedules)));
        }

        // With no rows an empty rates string is parsed, which is how the holiday flags get reset.
        var holidayRates = rows.Count > 0 ? rows[0].Rates : "";
        ApplyHolidays(StaffScheduleCodec.ParseHolidays(holidayRates, _monday));
    }

    private void ApplyHolidays(bool[] flags)
    {
        // Bounded by both lengths so a short or long flag array never indexes out of range.
        for (var i = 0; i < Days.Count && i < flags.Length; i++)
            Days[i].IsHoliday = flags[i];
    }

    private void Touch(StaffScheduleCellViewModel? cell)
    {
        if (cell == null || string.IsNullOrWhiteSpace(_selectedTemplate))
            return;
        cell.Text = _selectedTemplate;
    }

    private void ApplyColumn(StaffScheduleDayHeaderViewModel? day)
    {
        if (day == null || string.IsNullOrWhiteSpace(_selectedTemplate))
            return;
        foreach (var staff in Staffs)
        {
            var cell = staff.Days[day.Index];
            // With FillEmptyOnly on, a cell holding "09-17" is kept and only blank or whitespace
            // cells take the template.
            if (FillEmptyOnly && !string.IsNullOrWhiteSpace(cell.Text))
                continue;
            cell.Text = _selectedTemplate;
        }
    }

    private void ApplyAllDays()
    {
        // Applies the selected template to every day column, with the same FillEmptyOnly rule as a
        // single column.
        foreach (var day in Days)
            ApplyColumn(day);
    }

    private void ToggleHoliday(StaffScheduleDayHeaderViewModel? day)
    {
        if (day != null)
            day.IsHoliday = !day.IsHoliday;
    }

    private void ClearAll()
    {
        foreach (var staff in Staffs)
        foreach (var day in staff.Days)
            day.Text = "";
    }

    private void CreateTime()
    {
        var picker = new ScheduleTimePickerWindow();
        // Only a confirmed dialog with non-blank text adds a template.
        if (DialogChrome.Show(picker) == true && !string.IsNullOrWhiteSpace(picker.Result))
            AddTemplate(picker.Result);
    }

    private void SelectTemplate(StaffScheduleTemplateViewModel? item)
    {
        if (item == null)
            return;
        _selectedTemplate = item.Text;
        // Selection is matched by text, so a single template ends up marked.
        foreach (var t in Templates)
            t.IsSelected = t.Text == _selectedTemplate;
    }

    private void DeleteTemplate(StaffScheduleTemplateViewModel? item)
    {
        // Templates that report CanDelete as false are never removed.
        if (item == null || !item.CanDelete)
            return;
        Templates.Remove(item);
        // If the removed template was the active one, selection moves to another so painting never
        // uses deleted text.
        if (_selectedTemplate == item.Text)
            SelectFirstTemplate();
        PersistTemplates();
    }

    private void AddTemplate(string text)
    {
        // A duplicate is only selected, not added again; nothing is written to the file.
        if (Templates.Any(t => t.Text == text))
        {
            _selectedTemplate = text;
            foreach (var t in Templates)
                t.IsSelected = t.Text == text;
            return;
        }

        var item = new StaffScheduleTemplateViewModel(text);
        Templates.Add(item);
        SelectTemplate(item);
        PersistTemplates();
    }

    private void SelectFirstTemplate()
    {
        // A real time is preferred over "OFF", which is chosen only when it is the sole template.
        var first = Templates.FirstOrDefault(t => t.Text != "OFF") ?? Templates.FirstOrDefault();
        if (first != null)
            SelectTemplate(first);
    }

    private void LoadTemplates()
    {
        Templates.Clear();
        try
        {
            var file = AppPaths.GetFile(TimesFile);
            if (File.Exists(file))
            {
                var list = JsonSerializer.Deserialize<List<string>>(
                    File.ReadAllText(file),
                    JsonOptions.Default);
                if (list != null)
                {
                    // Blank entries and repeats are dropped, so a hand-edited file cannot create
                    // empty or duplicate buttons.
                    foreach (var t in list.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                        Templates.Add(new StaffScheduleTemplateViewModel(t));
                }
            }
        }
        catch
        {
        }

        // "OFF" is added at the front only when absent; one already in the file keeps its saved
        // position.
        if (Templates.All(t => t.Text != "OFF"))
            Templates.Insert(0, new StaffScheduleTemplateViewModel("OFF"));

        SelectFirstTemplate();
    }

    private void PersistTemplates()
    {
        try
        {
            AppPaths.EnsureDirectory();
            File.WriteAllText(
                AppPaths.GetFile(TimesFile),
                JsonSerializer.Serialize(Templates.Select(t => t.Text).ToList(), JsonOptions.Default));
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Schedule] templates: " + ex.Message);
        }
    }

    private async Task CopyLastWeekAsync()
    {
        // Only the remote copy of the previous week is read; the local store is not consulted.
        var prevMonday = _monday.AddDays(-7);
        var startDay = prevMonday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Busy = true;
        try
        {
            var response = await _api.GetAsync(
                "/Staff/schedule?p_startDay=" + startDay,
                _session.AccessToken).ConfigureAwait(true);

            if (!response.Status)
            {
                Notice = "Failed";
                return;
            }

            var rows = ParseRows(response.Response);
            // A duplicate PersonId makes ToDictionary throw, which ends up in the outer catch and
            // sets Notice.
            var byPerson = rows.ToDictionary(
                x => x.PersonId,
                x => StaffScheduleCodec.ParseCells(x.Schedules));
            if (rows.Count > 0)
                ApplyHolidays(StaffScheduleCodec.ParseHolidays(rows[0].Rates, prevMonday));

            foreach (var staff in Staffs)
            {
                // Staff absent from last week's data keep their current cells.
                if (!byPerson.TryGetValue(staff.PersonId, out var cells))
                    continue;
                for (var d = 0; d < 7; d++)
                {
                    if (FillEmptyOnly && !string.IsNullOrWhiteSpace(staff.Days[d].Text))
                        continue;
                    staff.Days[d].Text = cells[d];
                }
            }

            Notice = "Copied from last week";
            try
            {
                // The copied grid is cached under the current week's start day, not last week's.
                await _local.UpsertStaffSchedulesAsync(BuildLocalRows(StaffScheduleCodec.FormatDay(_monday, 0, "yyyy-MM-dd"))).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Schedule] copy local: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[Schedule] copy last week: " + ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task SaveAsync()
    {
        // Templates are written to the file even when the schedule save later fails.
        PersistTemplates();
        var startDay = StaffScheduleCodec.FormatDay(_monday, 0, "yyyy-MM-dd");
        // Rows are built before Busy is set, so they capture the grid as it was when Save was
        // pressed.
        var localRows = BuildLocalRows(startDay);
        Busy = true;
        try
        {
            // Local save comes first; if it throws, the remote post is never tried.
            await _local.UpsertStaffSchedulesAsync(localRows).ConfigureAwait(true);
            Notice = "Saved (Local)";
            var remoteOk = await PostRemoteAsync(startDay).ConfigureAwait(true);
            // A remote failure still leaves the local copy in place, and Notice says so.
            Notice = remoteOk ? "Synced (Remote)" : "Remote sync failed (local kept)";
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[Schedule] save: " + ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task<bool> PostRemoteAsync(string startDay)
    {
        // Each staff entry pairs the id with the seven cell texts encoded against this week's
        // Monday.
        var staffs = Staffs.Select(s => new
        {
            personId = s.PersonId,
            schedules = StaffScheduleCodec.BuildSchedules(
                s.Days.Select(d => d.Text).ToList(),
                _monday),
        }).ToList();

        // Holiday flags are encoded once for the whole week and sent as one p_rates field.
        var rates = StaffScheduleCodec.BuildRates(
            Days.Select(d => d.IsHoliday).ToList(),
            _monday);

        var response = await _api.PostFormAsync(
            "/Staff/schedules",
            new[]
            {
                new KeyValuePair<string, string>("p_startDay", startDay),
                new KeyValuePair<string, string>(
                    "p_staffs",
                    JsonSerializer.Serialize(staffs, JsonOptions.Default)),
                new KeyValuePair<string, string>("p_rates", rates),
            },
            _session.AccessToken).ConfigureAwait(true);
        // Only the response status is used; exceptions from the post reach SaveAsync's catch.
        return response.Status;
    }

    private List<StaffScheduleRow> BuildLocalRows(string startDay)
    {
        var rates = StaffScheduleCodec.BuildRates(
            Days.Select(d => d.IsHoliday).ToList(),
            _monday);
        // Every row gets the same rates string, which is why loaders read holidays from the first
        // row only.
        return Staffs.Select(s => new StaffScheduleRow
        {
            PersonId = s.PersonId,
            FirstName = s.Name,
            StartDay = startDay,
            Schedules = StaffScheduleCodec.BuildSchedules(
                s.Days.Select(d => d.Text).ToList(),
                _monday),
            Rates = rates,
        }).ToList();
    }

    private static List<StaffScheduleRow> ParseRows(JsonElement response)
    {
        // Any non-array payload, such as an error object, yields an empty list instead of
        // throwing.
        if (response.ValueKind != JsonValueKind.Array)
            return new List<StaffScheduleRow>();
        return JsonSerializer.Deserialize<List<StaffScheduleRow>>(
                   response.GetRawText(),
                   JsonOptions.Default)
               ?? new List<StaffScheduleRow>();
    }
}
