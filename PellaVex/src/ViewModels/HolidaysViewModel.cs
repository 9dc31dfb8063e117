/*
 * Keeps the chosen holidays as a set of normalized "yyyy-MM-dd" strings, with SelectedDates as its
 * sorted, bindable copy. Every change goes through Toggle or Remove, which call RefreshList to
 * rebuild the list and bump HolidayStamp. Save and Cancel raise RequestClose with true or false
 * for the window, and Result reads the final sorted dates.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using PellaVex.Helpers;

namespace PellaVex.ViewModels;

/// <summary>Selected holiday dates for the Holidays window.</summary>
public sealed class HolidaysViewModel : ViewModelBase
{
    private readonly HashSet<string> _selected;

    public HolidaysViewModel(IEnumerable<string> dates)
    {
        // Blank inputs are dropped, and the ordinal set merges two spellings of the same parseable
        // date into one entry.
        _selected = new HashSet<string>(dates.Select(Normalize).Where(x => x.Length > 0), StringComparer.Ordinal);
        RefreshList();
        ToggleCommand = new RelayCommand<string?>(Toggle);
        RemoveCommand = new RelayCommand<string?>(Remove);
        SaveCommand = new RelayCommand(() => RequestClose?.Invoke(true));
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }

    public ObservableCollection<string> SelectedDates { get; } = new();

    public bool HasSelectedDates => SelectedDates.Count > 0;

    /// <summary>Incremented on every change so calendar cells redraw.</summary>
    public int HolidayStamp { get; private set; }

    public RelayCommand<string?> ToggleCommand { get; }
    public RelayCommand<string?> RemoveCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public event Action<bool>? RequestClose;

    public IReadOnlyList<string> Result => SelectedDates.OrderBy(x => x).ToList();

    public void ToggleDate(DateTime date) => Toggle(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public bool IsSelected(DateTime date) => _selected.Contains(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    private void Toggle(string? day)
    {
        day = Normalize(day);
        if (day.Length == 0) return;
        // Add returns false when the day is already present, so the same call selects or
        // deselects.
        if (!_selected.Add(day)) _selected.Remove(day);
        RefreshList();
    }

    private void Remove(string? day)
    {
        day = Normalize(day);
        // The list is rebuilt only when something was removed, so an unknown day leaves
        // HolidayStamp unchanged.
        if (_selected.Remove(day)) RefreshList();
    }

    private void RefreshList()
    {
        SelectedDates.Clear();
        // An ordinal sort of "yyyy-MM-dd" strings is also chronological order.
        foreach (var day in _selected.OrderBy(x => x)) SelectedDates.Add(day);
        HolidayStamp++;
        RaisePropertyChanged(nameof(HasSelectedDates));
        RaisePropertyChanged(nameof(HolidayStamp));
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Text that does not parse is kept trimmed instead of dropped, so it still enters the set
        // as typed.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value.Trim();
    }
}
