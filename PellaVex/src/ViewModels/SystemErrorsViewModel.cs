/*
 * Backs a popup listing POS error log rows and reports how it was dismissed. The caller reads
 * Accepted after RequestClose: "Checked" sets it to true and plain close sets it to false.
 */
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using System.Collections.ObjectModel;

namespace PellaVex.ViewModels;

/// <summary>System_ErrorList popup: list of POS error log rows with Checked ack.</summary>
public sealed class SystemErrorsViewModel : ViewModelBase
{
    public SystemErrorsViewModel(IEnumerable<SystemErrorRow> rows)
    {
        foreach (var row in rows)
            Rows.Add(new SystemErrorRowViewModel(row));

        CloseCommand = new RelayCommand(() => Close(false));
        CheckedCommand = new RelayCommand(() => Close(true));
    }

    public ObservableCollection<SystemErrorRowViewModel> Rows { get; } = new();

    /// <summary>
    /// Computed on each read with no change notification, so these reflect the rows added in the
    /// constructor.
    /// </summary>
    public bool HasRows => Rows.Count > 0;
    public bool NoRows => Rows.Count == 0;

    public bool Accepted { get; private set; }

    public event Action? RequestClose;

    public RelayCommand CloseCommand { get; }
    public RelayCommand CheckedCommand { get; }

    /// <summary>
    /// Accepted is set before the event fires so a handler already sees the result.
    /// </summary>
    private void Close(bool accepted)
    {
        Accepted = accepted;
        RequestClose?.Invoke();
    }
}

public sealed class SystemErrorRowViewModel
{
    public SystemErrorRowViewModel(SystemErrorRow row)
    {
        Error = row.Error;
        TimeText = OnlineOrderMapper.FormatOrderTime(row.Created);
        // A row counts as read only when Read is exactly 1; any other value shows as unread.
        IsRead = row.Read == 1;
    }

    public string Error { get; }
    public string TimeText { get; }
    public bool IsRead { get; }
}
