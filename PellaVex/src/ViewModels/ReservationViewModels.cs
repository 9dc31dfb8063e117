/*
 * Edits one reservation: the form state is seeded from an existing record or a chosen day, and
 * changes to guests, day, time, area, table count or duration start a debounced lookup of free
 * slots. The lookup fills Suggestions and Slots and may auto-select the preferred match. Picking a
 * slot writes its day, time, area and duration back into the form without starting another lookup.
 * InitializeAsync must run first, because slot lookups do nothing until the options call turns
 * availability on. Save, delete, alarm-off and status changes go to ReservationClient and raise
 * RequestClose(true) when they succeed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

/// <summary>
/// Pairs the value sent to the server with the text shown in a picker; AreaChoices and TableChoices
/// are built from it.
/// </summary>
public sealed class ReservationChoice
{
    public string Value { get; init; } = "";
    public string Label { get; init; } = "";
}

/// <summary>
/// Wraps one slot for the suggestion and slot lists, adding a selection flag that the editor keeps
/// exclusive across both lists.
/// </summary>
public sealed class ReservationSlotRow : ViewModelBase
{
    private bool _isSelected;

    public ReservationSlotRow(ReservationSlot slot)
    {
        Slot = slot;
        // A blank label falls back to the raw Start string.
        Label = string.IsNullOrWhiteSpace(slot.Label) ? slot.Start : slot.Label;
        AreaLabel = AreaName(slot.AssignedArea);
        // Takes characters 11 to 15 of End, which is the "HH:mm" part when End has the form
        // "yyyy-MM-dd HH:mm...". Strings shorter than 16 characters give an empty end time.
        EndText = slot.End.Length >= 16 ? slot.End.Substring(11, 5) : "";
        Detail = $"{Label} ~ {EndText}  {AreaLabel}";
    }

    public ReservationSlot Slot { get; }
    public string Label { get; }
    public string AreaLabel { get; }
    public string EndText { get; }
    public string Detail { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Matches case-insensitively, so "outdoor" and "OUTDOOR" both give "Outdoor". Any other value
    /// is shown unchanged.
    /// </summary>
    public static string AreaName(string area) => area.ToUpperInvariant() switch
    {
        "OUTDOOR" => "Outdoor",
        "INDOOR" => "Indoor",
        _ => area
    };
}

public sealed class ReservationEditorViewModel : ViewModelBase
{
    private readonly ReservationClient _client;
    /// <summary>
    /// When true, SaveAsync accepts an empty phone number.
    /// </summary>
    private readonly bool _phoneOptional;
    /// <summary>
    /// Holds the record's Sn when editing and 0 for a new reservation. It is sent as p_sn and sent
    /// to slot lookups, and delete, alarm-off and status commands refuse to run while it is 0 or
    /// below.
    /// </summary>
    private readonly int _sn;
    /// <summary>
    /// Off until InitializeAsync enables it, and switched off again if a slot response reports
    /// availability disabled. While it is off, ScheduleSlots is a no-op and saving does not require
    /// a chosen slot.
    /// </summary>
    private bool _availabilityEnabled;
    /// <summary>
    /// True only while SelectSlot pushes a slot's time through the Hour and Minute setters, so
    /// those setters do not clear the area being applied or start a new lookup.
    /// </summary>
    private bool _applyingSlot;
    /// <summary>
    /// Blocks a second save while one is still waiting on the server.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Belongs to the most recent slot lookup. It is cancelled whenever a newer lookup is
    /// scheduled.
    /// </summary>
    private CancellationTokenSource? _slotCts;

    private int _adults;
    private int _kids;
    private DateTime? _day = DateTime.Today;
    private string _hour = "";
    private string _minute = "";
    private string _name = "";
    private string _phone = "";
    private string _memo = "";
    private string _option = "";
    /// <summary>
    /// A new reservation uses the lowercase "indoor"/"outdoor" values from its AreaChoices. An
    /// edited one uses INDOOR_ONLY, OUTDOOR_ONLY or ANY, which come from NormalizeArea.
    /// </summary>
    private string _areaType = "indoor";
    private string _tableChoice = "ONE";
    /// <summary>
    /// Empty means no slot has been chosen yet. Changing the party, day, time or area resets it to
    /// empty.
    /// </summary>
    private string _assignedArea = "";
    private int _durationMinutes = 90;
    private string _message = "";
    private bool _showSlots;
    private bool _loadingSlots;

    public ObservableCollection<ReservationSlotRow> Suggestions { get; } = new();
    public ObservableCollection<ReservationSlotRow> Slots { get; } = new();

    /// <summary>
    /// Reached only through CreateNew and CreateEdit. The constructor writes backing fields
    /// directly, so no setter logic or slot lookup runs while the form is being seeded.
    /// </summary>
    private ReservationEditorViewModel(
        ReservationClient client,
        bool phoneOptional,
        bool isNew,
        DateTime selectedDay,
        ReservationRecord? row)
    {
        _client = client;
        _phoneOptional = phoneOptional;
        IsNew = isNew;
        _sn = row?.Sn ?? 0;
        // Each flag is true only when the record's value equals 1. Both are false for a new
        // reservation.
        AlarmOn = row?.Alarm == 1;
        SentSms = row?.SentSms == 1;

        Hours = Enumerable.Range(0, 24).Select(h => h.ToString("00", CultureInfo.InvariantCulture)).ToList();
        Minutes = new[] { "00", "10", "20", "30", "40", "50" };
        AreaChoices = isNew
            ? new ObservableCollection<ReservationChoice>
            {
                new() { Value = "indoor", Label = "Indoor" },
                new() { Value = "outdoor", Label = "Outdoor" }
            }
            : new ObservableCollection<ReservationChoice>
            {
                new() { Value = "INDOOR_ONLY", Label = "Indoor only" },
                new() { Value = "OUTDOOR_ONLY", Label = "Outdoor only" },
                new() { Value = "ANY", Label = "Any" }
            };
        TableChoices = new ObservableCollection<ReservationChoice>
        {
            new() { Value = "ONE", Label = "1 table" },
            new() { Value = "TWO", Label = "2 tables" }
        };

        // A new reservation starts on the caller's selected day, with its time empty.
        if (row == null)
        {
            _day = selectedDay.Date;
            _areaType = "indoor";
            _tableChoice = "ONE";
        }
        else
        {
            _name = row.Name;
            _phone = row.Phone;
            _adults = row.Adults;
            _kids = row.Kids;
            _memo = row.Memo;
            _option = row.Option;
            _areaType = NormalizeArea(row.AreaType);
            _assignedArea = row.AssignedArea;
            _tableChoice = ResolveTableChoice(row);
            // A stored duration of zero or less falls back to 90 minutes.
            _durationMinutes = row.DurationMinutes > 0 ? row.DurationMinutes : 90;
            // The day is parsed from Day first, then from the first 10 characters of Date. If both
            // parses fail, the field keeps its initial value of today.
            if (DateTime.TryParse(row.Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                _day = d.Date;
            else if (row.Date.Length >= 10 && DateTime.TryParse(row.Date[..10], CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                _day = d.Date;
            // Hour and minute are read from fixed positions 11 and 14 of Date. A Date shorter than
            // 16 characters leaves the time empty.
            if (row.Date.Length >= 16)
            {
                _hour = row.Date.Substring(11, 2);
                _minute = row.Date.Substring(14, 2);
            }
        }

        PickAdultsCommand = new RelayCommand(PickAdults);
        PickKidsCommand = new RelayCommand(PickKids);
        // The task is discarded, but SaveAsync catches exceptions from the save call itself.
        SaveCommand = new RelayCommand(() => SaveAsync());
        ClearCommand = new RelayCommand(Clear);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false));
        // Delete and alarm-off both write a single field through UpdateAsync after asking the user
        // to confirm.
        DeleteCommand = new RelayCommand(() => UpdateAsync("deleted", "1", "Are you sure you delete?"));
        AlarmOffCommand = new RelayCommand(() => UpdateAsync("alarm", "0", "Are you sure you want to turn off the alarm?"));
        CancelReservationCommand = new RelayCommand(() => ConfirmStatusAsync("Cancel", "Are you sure you cancel?"));
        ConfirmReservationCommand = new RelayCommand(() => ConfirmStatusAsync("Success", "Are you sure you confirm?"));
        SelectSlotCommand = new RelayCommand<ReservationSlotRow>(SelectSlot);
        // Text that is not a number, or not above zero, is ignored.
        DurationPresetCommand = new RelayCommand<string>(text =>
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mins) && mins > 0)
                DurationMinutes = mins;
        });
    }

    /// <summary>
    /// Raised with true after a successful server change and with false by CloseCommand.
    /// </summary>
    public event Action<bool>? RequestClose;
    public bool Changed { get; private set; }
    public bool IsNew { get; }
    public bool IsEdit => !IsNew;
    public bool AlarmOn { get; }
    public bool SentSms { get; }
    public bool PhoneOptional => _phoneOptional;
    public string Title => IsNew ? "New" : "Edit Reservation";
    public string SaveLabel => IsNew ? "Save" : "Edit";
    /// <summary>
    /// Once an SMS has been sent, the confirm button reads "Done", and ConfirmStatusAsync refuses
    /// to confirm again.
    /// </summary>
    public string ConfirmLabel => SentSms ? "Done" : "Confirm";
    public IReadOnlyList<string> Hours { get; }
    public IReadOnlyList<string> Minutes { get; }
    public ObservableCollection<ReservationChoice> AreaChoices { get; }
    public ObservableCollection<ReservationChoice> TableChoices { get; }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public string Phone { get => _phone; set => SetProperty(ref _phone, value); }

    /// <summary>
    /// A real change refreshes the party texts, drops any chosen slot and schedules a new lookup.
    /// Setting the same value does nothing.
    /// </summary>
    public int Adults
    {
        get => _adults;
        set
        {
            if (SetProperty(ref _adults, value))
            {
                RaiseParty();
                ResetAssignedArea();
                ScheduleSlots();
            }
        }
    }

    public int Kids
    {
        get => _kids;
        set
        {
            if (SetProperty(ref _kids, value))
            {
                RaiseParty();
                ResetAssignedArea();
                ScheduleSlots();
            }
        }
    }

    public string AdultsText => _adults.ToString(CultureInfo.InvariantCulture);
    public string KidsText => _kids.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// True only when adults plus kids equal exactly 6, the party size for which the server may ask
    /// for a table choice.
    /// </summary>
    public bool ShowSixGuests => _adults + _kids == 6;

    public string Memo { get => _memo; set => SetProperty(ref _memo, value); }

    /// <summary>
    /// Null is stored as "". A change always clears the assigned area and the slot selection,
    /// whatever _applyingSlot says, and then schedules a lookup.
    /// </summary>
    public string AreaType
    {
        get => _areaType;
        set
        {
            if (!SetProperty(ref _areaType, value ?? ""))
                return;
            _assignedArea = "";
            RaisePropertyChanged(nameof(AssignedArea));
            ClearSlotSelection();
            ScheduleSlots();
        }
    }

    public string TableChoice
    {
        get => _tableChoice;
        set
        {
            // A different table count schedules a new lookup but keeps the currently assigned
            // area.
            if (SetProperty(ref _tableChoice, value ?? ""))
                ScheduleSlots();
        }
    }

    public string AssignedArea
    {
        get => _assignedArea;
        private set => SetProperty(ref _assignedArea, value);
    }

    public DateTime? Day
    {
        get => _day;
        set
        {
            // Only the date part is kept, so a time of day on the incoming value does not count as
            // a change. Null clears the day.
            var next = value?.Date;
            if (SetProperty(ref _day, next))
            {
                ResetAssignedArea();
                ScheduleSlots();
            }
        }
    }

    public string Hour
    {
        get => _hour;
        set
        {
            if (!SetProperty(ref _hour, value ?? ""))
                return;
            // Choosing an hour while the minute is empty defaults the minute to "00". The value
            // goes straight into the field, so the Minute setter does not schedule a second
            // lookup.
            if (!string.IsNullOrEmpty(_hour) && string.IsNullOrEmpty(_minute))
            {
                _minute = "00";
                RaisePropertyChanged(nameof(Minute));
            }
            if (!_applyingSlot)
            {
                ResetAssignedArea();
                ScheduleSlots();
            }
        }
    }

    public string Minute
    {
        get => _minute;
        set
        {
            if (SetProperty(ref _minute, value ?? "") && !_applyingSlot)
            {
                ResetAssignedArea();
                ScheduleSlots();
            }
        }
    }

    public int DurationMinutes
    {
        get => _durationMinutes;
        set
        {
            // Zero or negative values become 90, so setting 0 stores 90.
            var norm = value <= 0 ? 90 : value;
            if (SetProperty(ref _durationMinutes, norm))
            {
                RaisePropertyChanged(nameof(DurationText));
                ScheduleSlots();
            }
        }
    }

    public string DurationText
    {
        get => _durationMinutes.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Unparseable text is ignored. Parsed values go through DurationMinutes, so "0"
            // becomes 90.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
                DurationMinutes = m;
        }
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public bool ShowSlots
    {
        get => _showSlots;
        private set => SetProperty(ref _showSlots, value);
    }

    public bool LoadingSlots
    {
        get => _loadingSlots;
        private set => SetProperty(ref _loadingSlots, value);
    }

    /// <summary>
    /// This is computed from Suggestions, so every change to that collection is followed by a
    /// manual change notification.
    /// </summary>
    public bool ShowSuggestions => Suggestions.Count > 0;

    public RelayCommand PickAdultsCommand { get; }
    public RelayCommand PickKidsCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand AlarmOffCommand { get; }
    public RelayCommand CancelReservationCommand { get; }
    public RelayCommand ConfirmReservationCommand { get; }
    public RelayCommand<ReservationSlotRow> SelectSlotCommand { get; }
    public RelayCommand<string> DurationPresetCommand { get; }

    public static ReservationEditorViewModel CreateNew(ReservationClient client, bool phoneOptional, DateTime selectedDay)
        => new(client, phoneOptional, true, selectedDay, null);

    public static ReservationEditorViewModel CreateEdit(ReservationClient client, bool phoneOptional, ReservationRecord row)
        => new(client, phoneOptional, false, DateTime.Today, row);

    /// <summary>
    /// Loads the reservation options once. If the call fails, only a warning is logged and
    /// availability stays off.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var opt = await _client.LoadOptionAsync();
            _availabilityEnabled = opt.Enabled;
            ShowSlots = opt.Enabled;
            // The default duration applies only to new reservations. It is written to the field so
            // that the single ScheduleSlots call below is the only lookup started.
            if (IsNew && opt.DefaultDurationMinutes > 0)
            {
                _durationMinutes = opt.DefaultDurationMinutes;
                RaisePropertyChanged(nameof(DurationMinutes));
                RaisePropertyChanged(nameof(DurationText));
            }
            if (opt.Enabled)
                ScheduleSlots();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Reservation] option: " + ex.Message);
        }
    }

    private void PickAdults()
    {
        var win = new NumberPadWindow("Adult");
        if (DialogChrome.Show(win) == true && win.Result.HasValue)
            Adults = (int)Math.Max(0, Math.Round(win.Result.Value));
    }

    private void PickKids()
    {
        var win = new NumberPadWindow("Child");
        if (DialogChrome.Show(win) == true && win.Result.HasValue)
            Kids = (int)Math.Max(0, Math.Round(win.Result.Value));
    }

    /// <summary>
    /// Adults, kids, hour and minute are reset through their fields to avoid a lookup for each one.
    /// The Day and AreaType setters may still schedule a lookup, and the debounce folds those into
    /// one. The area resets to the first value of this editor's own choice set.
    /// </summary>
    private void Clear()
    {
        Name = "";
        Phone = "";
        _adults = 0;
        _kids = 0;
        RaiseParty();
        Memo = "";
        _option = "";
        Day = DateTime.Today;
        _hour = "";
        _minute = "";
        RaisePropertyChanged(nameof(Hour));
        RaisePropertyChanged(nameof(Minute));
        AreaType = IsNew ? "indoor" : "INDOOR_ONLY";
        TableChoice = "ONE";
        AssignedArea = "";
        Message = "";
        ClearSlotSelection();
    }

    /// <summary>
    /// Checks run in a fixed order, and the first one that fails sets Message and stops. Nothing is
    /// sent until every check passes.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving)
            return;
        var name = _name.Trim();
        if (name.Length == 0)
        {
            Message = "Enter a name";
            return;
        }

        var phone = _phone.Trim();
        if (!_phoneOptional && phone.Length == 0)
        {
            Message = "Enter a phone number";
            return;
        }

        if (_adults + _kids <= 0)
        {
            Message = "Enter at least 1 guest";
            return;
        }

        if (_tableChoice is not ("ONE" or "TWO"))
        {
            Message = "Select 1 or 2 tables";
            return;
        }

        if (string.IsNullOrEmpty(_hour) || string.IsNullOrEmpty(_minute) || _day == null)
        {
            Message = "Select date and time";
            return;
        }

        // While availability is on, the user must have picked a slot, because that is what fills
        // the assigned area.
        if (_availabilityEnabled && string.IsNullOrWhiteSpace(_assignedArea))
        {
            Message = "Select an available time";
            return;
        }

        var day = _day.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The time is formatted as "yyyy-MM-dd HH:mm:00", for example "… 18:30:00" with hour 18
        // and minute 30.
        var date = $"{day} {_hour}:{_minute}:00";

        var values = new[]
        {
            new KeyValuePair<string, string>("p_sn", _sn.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_name", name),
            new KeyValuePair<string, string>("p_phone", phone),
            new KeyValuePair<string, string>("p_day", day),
            new KeyValuePair<string, string>("p_date", date),
            new KeyValuePair<string, string>("p_adults", _adults.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_kids", _kids.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_memo", _memo ?? ""),
            new KeyValuePair<string, string>("p_option", _option ?? ""),
            new KeyValuePair<string, string>("p_area_type", _areaType),
            new KeyValuePair<string, string>("p_assigned_area", _assignedArea),
            new KeyValuePair<string, string>("p_duration_minutes", _durationMinutes.ToString(CultureInfo.InvariantCulture)),
            new KeyValuePair<string, string>("p_table_choice", _tableChoice),
            new KeyValuePair<string, string>("p_hour", _hour),
            new KeyValuePair<string, string>("p_minute", _minute)
        };

        // The guard is set only after validation, so a failed check never leaves _saving stuck on.
        _saving = true;
        try
        {
            var (ok, message) = await _client.SaveAsync(values);
            if (!ok)
            {
                Message = message;
                // A rejected save reloads the slots, so the list reflects the server's current
                // availability.
                if (_availabilityEnabled)
                    ScheduleSlots();
                return;
            }
            Changed = true;
            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Works only on a saved reservation, and will not confirm one whose SMS was already sent. The
    /// user must answer Yes before the status is sent.
    /// </summary>
    private async Task ConfirmStatusAsync(string status, string question)
    {
        if (_sn <= 0 || (status == "Success" && SentSms))
            return;
        if (!ConfirmDialog.Ask(question, "System", "Yes", "No"))
            return;
        var (ok, message) = await _client.ConfirmAsync(_sn, status);
        if (!ok)
        {
            Message = message;
            return;
        }
        Changed = true;
        RequestClose?.Invoke(true);
    }

    private async Task UpdateAsync(string field, string value, string question)
    {
        // The condition short-circuits, so the confirmation dialog is never shown for an unsaved
        // reservation.
        if (_sn <= 0 || !ConfirmDialog.Ask(question, "System", "Yes", "No"))
            return;
        var (ok, message) = await _client.UpdateFieldAsync(_sn, field, value);
        if (!ok)
        {
            Message = message;
            return;
        }
        Changed = true;
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Marks the chosen row as the only selected row in both lists, matching by object reference.
    /// It then applies the slot's day, time, area and duration to the form.
    /// </summary>
    private void SelectSlot(ReservationSlotRow? row)
    {
        if (row == null)
            return;
        foreach (var item in Suggestions)
            item.IsSelected = ReferenceEquals(item, row);
        foreach (var item in Slots)
            item.IsSelected = ReferenceEquals(item, row);

        // A Start shorter than 16 characters cannot supply a time, so only the selection highlight
        // changes.
        if (row.Slot.Start.Length < 16)
            return;
        _applyingSlot = true;
        try
        {
            if (DateTime.TryParse(row.Slot.Start[..10], CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                // The day is written to the field because the Day setter would clear the area and
                // start a lookup.
                _day = day.Date;
                RaisePropertyChanged(nameof(Day));
            }
            Hour = row.Slot.Start.Substring(11, 2);
            Minute = row.Slot.Start.Substring(14, 2);
            // This is set after Hour and Minute so nothing clears it in between. The flag
            // suppresses resets from those setters, but a day or duration change made through its
            // setter would still trigger one.
            AssignedArea = row.Slot.AssignedArea;
            if (row.Slot.DurationMinutes > 0)
            {
                // The duration goes to the field so that choosing a slot does not start another
                // lookup.
                _durationMinutes = row.Slot.DurationMinutes;
                RaisePropertyChanged(nameof(DurationMinutes));
                RaisePropertyChanged(nameof(DurationText));
            }
        }
        finally
        {
            _applyingSlot = false;
        }
    }

    /// <summary>
    /// Each call cancels the previous lookup and starts a new one without awaiting it. Only the
    /// newest token can finish.
    /// </summary>
    private void ScheduleSlots()
    {
        if (!_availabilityEnabled)
            return;
        _slotCts?.Cancel();
        _slotCts = new CancellationTokenSource();
        _ = LoadSlotsAsync(_slotCts.Token);
    }

    private async Task LoadSlotsAsync(CancellationToken token)
    {
        try
        {
            // Waits 300 ms as a debounce. Changes that arrive within that window cancel this
            // lookup before it reaches the server.
            await Task.Delay(300, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // With no guests or no day there is nothing to ask the server, so both lists are cleared
        // and the user is prompted.
        if (_adults + _kids <= 0 || _day == null)
        {
            Suggestions.Clear();
            Slots.Clear();
            RaisePropertyChanged(nameof(ShowSuggestions));
            Message = "Enter guests to see available times";
            return;
        }

        LoadingSlots = true;
        try
        {
            // The time is sent only when both hour and minute are set. Otherwise an empty string
            // is sent.
            var time = !string.IsNullOrEmpty(_hour) && !string.IsNullOrEmpty(_minute)
                ? _hour + ":" + _minute
                : "";
            var result = await _client.LoadSlotsAsync(
                _day.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _adults,
                _kids,
                _areaType,
                _durationMinutes,
                time,
                _tableChoice,
                _sn).ConfigureAwait(true);
            // A result for a superseded lookup is dropped, so an older, slower response cannot
            // overwrite a newer list.
            if (token.IsCancellationRequested || result == null)
                return;
            // If the server reports availability off, the slot panel is hidden, later
            // ScheduleSlots calls do nothing, and saving stops requiring a slot.
            if (!result.Enabled)
            {
                _availabilityEnabled = false;
                ShowSlots = false;
                return;
            }

            Suggestions.Clear();
            Slots.Clear();
            foreach (var slot in result.Suggestions)
                Suggestions.Add(new ReservationSlotRow(slot));
            foreach (var slot in result.Slots)
                Slots.Add(new ReservationSlotRow(slot));
            RaisePropertyChanged(nameof(ShowSuggestions));
            Message = result.NeedsTableChoice
                ? "Please choose 1 or 2 tables for 6 guests."
                : result.Message;

            // The server's preferred slot is found by matching both Start and area, and is
            // selected only if the user has not already chosen an area.
            if (result.PreferredMatch != null)
            {
                var chosen = Suggestions.Concat(Slots).FirstOrDefault(row =>
                    row.Slot.Start == result.PreferredMatch.Start
                    && row.Slot.AssignedArea == result.PreferredMatch.AssignedArea);
                if (chosen != null && string.IsNullOrWhiteSpace(_assignedArea))
                    SelectSlot(chosen);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally
        {
            LoadingSlots = false;
        }
    }

    private void RaiseParty()
    {
        RaisePropertyChanged(nameof(AdultsText));
        RaisePropertyChanged(nameof(KidsText));
        RaisePropertyChanged(nameof(ShowSixGuests));
    }

    /// <summary>
    /// Clears the assigned area and unmarks every row in both lists.
    /// </summary>
    private void ResetAssignedArea()
    {
        AssignedArea = "";
        ClearSlotSelection();
    }

    private void ClearSlotSelection()
    {
        foreach (var item in Suggestions)
            item.IsSelected = false;
        foreach (var item in Slots)
            item.IsSelected = false;
    }

    /// <summary>
    /// Maps any area spelling to the edit-mode values. For example, "outdoor" and "OUTDOOR" give
    /// OUTDOOR_ONLY, "flexible" gives ANY, and null, blank or anything else gives INDOOR_ONLY.
    /// </summary>
    private static string NormalizeArea(string? raw)
    {
        var value = (raw ?? "").Trim();
        if (value.ToUpperInvariant() is "OUTDOOR" or "OUTDOOR_ONLY" || value == "outdoor")
            return "OUTDOOR_ONLY";
        if (value.ToUpperInvariant() is "ANY" or "FLEXIBLE")
            return "ANY";
        return "INDOOR_ONLY";
    }

    /// <summary>
    /// An explicit choice of ONE/1 or TWO/2 wins, then a positive TableCount. Otherwise party size
    /// decides, so 4 adults and 3 kids with no stored choice give TWO, and 6 guests give ONE.
    /// </summary>
    private static string ResolveTableChoice(ReservationRecord row)
    {
        var raw = (row.TableChoice ?? "").Trim().ToUpperInvariant();
        if (raw == "ONE" || raw == "1")
            return "ONE";
        if (raw == "TWO" || raw == "2")
            return "TWO";
        if (row.TableCount == 1)
            return "ONE";
        if (row.TableCount >= 2)
            return "TWO";
        return row.Adults + row.Kids >= 7 ? "TWO" : "ONE";
    }
}
