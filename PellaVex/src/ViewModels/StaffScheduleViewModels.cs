/*
 * View models for a weekly staff schedule grid: day cells, a staff row, a day header, and a shift
 * template entry. Each row always holds seven cells, headers carry a public-holiday flag and
 * label, and the "OFF" template cannot be deleted.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PellaVex.Helpers;

namespace PellaVex.ViewModels;

public sealed class StaffScheduleCellViewModel : ViewModelBase
{
    private string _text = "";

    public StaffScheduleCellViewModel(int dayIndex)
    {
        DayIndex = dayIndex;
    }

    public int DayIndex { get; }

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as "", and IsOff is raised only when the text actually changes.
            if (SetProperty(ref _text, value ?? ""))
                RaisePropertyChanged(nameof(IsOff));
        }
    }

    /// <summary>
    /// An exact, case-sensitive match, so "off" does not count.
    /// </summary>
    public bool IsOff => Text == "OFF";
}

public sealed class StaffScheduleStaffViewModel : ViewModelBase
{
    public StaffScheduleStaffViewModel(int personId, string name, IReadOnlyList<string> cells)
    {
        PersonId = personId;
        Name = name;
        // Always seven cells. Missing entries are blank and extras are ignored: five entries leave
        // days 5 and 6 empty.
        for (var i = 0; i < 7; i++)
        {
            Days.Add(new StaffScheduleCellViewModel(i)
            {
                Text = i < cells.Count ? cells[i] : "",
            });
        }
    }

    public int PersonId { get; }
    public string Name { get; }
    public ObservableCollection<StaffScheduleCellViewModel> Days { get; } = new();
}

public sealed class StaffScheduleDayHeaderViewModel : ViewModelBase
{
    private bool _isHoliday;

    public StaffScheduleDayHeaderViewModel(int index, string dateLabel, string dayName, bool sat, bool sun)
    {
        Index = index;
        DateLabel = dateLabel;
        DayName = dayName;
        IsSaturday = sat;
        IsSunday = sun;
    }

    public int Index { get; }
    public string DateLabel { get; }
    public string DayName { get; }
    public bool IsSaturday { get; }
    public bool IsSunday { get; }

    public bool IsHoliday
    {
        get => _isHoliday;
        set
        {
            if (SetProperty(ref _isHoliday, value))
                RaisePropertyChanged(nameof(HolidayLabel));
        }
    }

    /// <summary>
    /// The label gains a check mark when the day is flagged as a holiday.
    /// </summary>
    public string HolidayLabel => IsHoliday ? "PH ✓" : "PH";
}

public sealed class StaffScheduleTemplateViewModel : ViewModelBase
{
    private bool _isSelected;

    public StaffScheduleTemplateViewModel(string text)
    {
        Text = text;
        // The "OFF" template, which also marks cells as off, is the only one that cannot be
        // deleted.
        CanDelete = text != "OFF";
    }

    public string Text { get; }
    public bool CanDelete { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
