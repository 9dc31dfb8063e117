/*
 * One cell of a reservation calendar: the date, day text and other-month/today flags are fixed at
 * construction, while the selection flag and the per-day reservation count can change and notify
 * bindings.
 */
using System;
using System.Globalization;
using PellaVex.Helpers;

namespace PellaVex.ViewModels;

/// <summary>前端预约日期格 —— C# 端只提供文本与可见性等展示状态。</summary>
public sealed class ReservationDayViewModel : ViewModelBase
{
    private bool _isSelected;
    private int _count;

    public ReservationDayViewModel(DateTime date, bool otherMonth, bool selected)
    {
        Date = date;
        DayText = date.Day.ToString(CultureInfo.InvariantCulture);
        IsOtherMonth = otherMonth;
        // Compared against the clock once, at construction, so a cell kept past midnight keeps its
        // old IsToday value.
        IsToday = date.Date == DateTime.Today;
        _isSelected = selected;
    }

    public DateTime Date { get; }
    public string DayText { get; }
    public bool IsOtherMonth { get; }
    public bool IsToday { get; }

    public bool HasEvent => _count > 0;

    /// <summary>当天预约数，没有时为空。</summary>
    public string CountText => _count > 0 ? _count.ToString(CultureInfo.InvariantCulture) : "";

    public int Count
    {
        get => _count;
        set
        {
            // HasEvent and CountText derive from _count, so they are re-raised only when
            // SetProperty reports a real change; setting the same count again raises nothing.
            if (SetProperty(ref _count, value))
            {
                RaisePropertyChanged(nameof(HasEvent));
                RaisePropertyChanged(nameof(CountText));
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
