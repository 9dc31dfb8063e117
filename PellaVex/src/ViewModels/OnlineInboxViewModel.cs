/*
 * Builds an inbox dialog's rows from online order drafts, one row per draft, and lets the user
 * cancel single orders, block a client IP, or close the dialog as accepted or dismissed. The
 * constructor fixes which columns show from the QR and review flags, and for QR orders marks as
 * doubtful the rows whose table number FindDoubtTableNos reports. Cancelling and blocking go
 * through the delegates passed in, and rows are removed or marked only after those awaited calls
 * return. Closing sets Accepted before raising RequestClose, so the handler can read it together
 * with RemainingDrafts.
 */
using System.Collections.ObjectModel;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class OnlineInboxRowViewModel : ViewModelBase
{
    private bool _ipBlocked;

    public OnlineInboxRowViewModel(OnlineOrderDraft draft, bool isQr, IReadOnlyList<PosTable> tables)
    {
        Draft = draft;
        Sn = draft.Sn;
        OrderNo = draft.Sn.ToString();
        Name = draft.Name;
        // For QR orders the reference column shows the table's display name looked up by TableNo;
        // otherwise it repeats the customer name.
        RefName = isQr
            ? OnlineOrderMapper.DisplayNameForTable(tables, draft.TableNo)
            : draft.Name;
        TimeText = OnlineOrderMapper.FormatOrderTime(draft.Created);
        ItemsText = OnlineOrderMapper.FormatItemLines(draft.ItemsJson);
        // A blank IP becomes "-", which CanBlockIp treats as having no blockable address.
        ClientIp = string.IsNullOrWhiteSpace(draft.ClientIp) ? "-" : draft.ClientIp.Trim();
        _ipBlocked = draft.IpBlocked;
        IsDoubt = false;
    }

    public OnlineOrderDraft Draft { get; }

    public int Sn { get; }
    public string OrderNo { get; }
    public string Name { get; }
    public string RefName { get; }
    public string TimeText { get; }
    public string ItemsText { get; }
    public string ClientIp { get; }
    public bool IsDoubt { get; set; }
    public bool ShowDoubt => IsDoubt;

    public bool IpBlocked
    {
        get => _ipBlocked;
        set
        {
            // The dependent properties are re-raised only when the value actually changes, so the
            // Block button's state and label refresh with it.
            if (SetProperty(ref _ipBlocked, value))
            {
                RaisePropertyChanged(nameof(CanBlockIp));
                RaisePropertyChanged(nameof(BlockLabel));
            }
        }
    }

    public bool CanBlockIp => ClientIp != "-" && !IpBlocked;
    public string BlockLabel => IpBlocked ? "Blocked 48h" : "Block";
}

public sealed class OnlineInboxViewModel : ViewModelBase
{
    private readonly Func<int, Task> _cancelAsync;
    private readonly Func<string, Task<bool>>? _blockIpAsync;

    public ObservableCollection<OnlineInboxRowViewModel> Rows { get; } = [];

    public OnlineInboxViewModel(
        string title,
        bool isQr,
        IEnumerable<OnlineOrderDraft> rows,
        IReadOnlyList<PosTable> tables,
        Func<int, Task> cancelAsync,
        bool reviewMode = false,
        Func<string, Task<bool>>? blockIpAsync = null)
    {
        Title = title;
        IsQr = isQr;
        ReviewMode = reviewMode;
        ShowRefName = isQr;
        // Order number and name columns show only for non-QR orders outside review mode; the IP
        // column shows only in review mode, where Agree is hidden.
        ShowOrderNo = !isQr && !reviewMode;
        ShowName = !isQr && !reviewMode;
        ShowIp = reviewMode;
        ShowAgree = !reviewMode;
        _cancelAsync = cancelAsync;
        _blockIpAsync = blockIpAsync;

        // Non-QR inboxes flag no table numbers, so IsDoubt stays false on every row.
        var doubtTables = isQr ? OnlineOrderMapper.FindDoubtTableNos(rows) : [];
        foreach (var draft in rows)
        {
            var row = new OnlineInboxRowViewModel(draft, isQr, tables)
            {
                IsDoubt = isQr && doubtTables.Contains(draft.TableNo),
            };
            Rows.Add(row);
        }

        CloseCommand = new RelayCommand(() => Close(accepted: false));
        // Agree can execute only outside review mode, matching ShowAgree.
        AgreeCommand = new RelayCommand(() => Close(accepted: true), () => ShowAgree);
        // The returned tasks are discarded, so the commands return before the confirmation and
        // awaited calls finish.
        CancelRowCommand = new RelayCommand<OnlineInboxRowViewModel>(row => _ = CancelRowAsync(row));
        BlockIpCommand = new RelayCommand<OnlineInboxRowViewModel>(row => _ = BlockIpAsync(row));
    }

    public string Title { get; }
    public bool IsQr { get; }
    public bool ReviewMode { get; }
    public bool ShowRefName { get; }
    public bool ShowOrderNo { get; }
    public bool ShowName { get; }
    public bool ShowIp { get; }
    public bool ShowAgree { get; }
    public bool Accepted { get; private set; }
    public bool HasRows => Rows.Count > 0;
    public bool NoRows => Rows.Count == 0;

    public event Action? RequestClose;

    public RelayCommand CloseCommand { get; }
    public RelayCommand AgreeCommand { get; }
    public RelayCommand<OnlineInboxRowViewModel> CancelRowCommand { get; }
    public RelayCommand<OnlineInboxRowViewModel> BlockIpCommand { get; }

    /// <summary>
    /// Builds a new list from the rows still present, so cancelled orders are left out.
    /// </summary>
    public IReadOnlyList<OnlineOrderDraft> RemainingDrafts =>
        Rows.Select(x => x.Draft).ToList();

    private async Task CancelRowAsync(OnlineInboxRowViewModel? row)
    {
        // Review mode never cancels, even though the command is bound.
        if (row is null || ReviewMode)
            return;
        if (!ConfirmDialog.Ask("Are you sure you want to Cancel the order?", Title, "Yes", "No"))
            return;
        // If no cancel delegate is set, the row is still removed locally.
        if (_cancelAsync != null)
            await _cancelAsync(row.Sn).ConfigureAwait(true);
        Rows.Remove(row);
        RaisePropertyChanged(nameof(HasRows));
        RaisePropertyChanged(nameof(NoRows));
    }

    private async Task BlockIpAsync(OnlineInboxRowViewModel? row)
    {
        if (row is null || !row.CanBlockIp || _blockIpAsync is null)
            return;
        if (!ConfirmDialog.Ask("Block this IP from QR orders for 48 hours?", Title, "Yes", "No"))
            return;
        // A false result leaves every row unmarked.
        if (!await _blockIpAsync(row.ClientIp).ConfigureAwait(true))
            return;

        // Every row with the same IP is marked blocked, so all their Block buttons disable
        // together.
        foreach (var x in Rows)
        {
            if (x.ClientIp == row.ClientIp)
                x.IpBlocked = true;
        }
    }

    private void Close(bool accepted)
    {
        Accepted = accepted;
        RequestClose?.Invoke();
    }
}
