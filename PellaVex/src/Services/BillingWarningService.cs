using System.Diagnostics;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;

using PellaVex.Helpers;

namespace PellaVex.Services;

/// <summary>
/// Unpaid-invoice warning banner. Polls GET /Branch/billingWarning (Bearer) every 6h,
/// on start when the stored warning belongs to another branch, and on app resume.
///
/// The `overdue_warning` flag is taken straight from the response, and it is scoped
/// to a single branch — the one that was current when the fetch ran. HasWarning
/// re-checks the live branch so another branch's banner never shows.
///
/// The banner is non-blocking: POS keeps running; only this banner shows. It clears
/// on its own once the next fetch comes back clean.
/// </summary>
public sealed class BillingWarningService : ViewModelBase
{
    /// <summary>
    /// The six-hour poll interval; the manual recheck and OnResume can fetch sooner.
    /// </summary>
    private static readonly TimeSpan Period = TimeSpan.FromHours(6);
    /// <summary>
    /// OnResume skips the fetch when the same branch was fetched less than this long ago.
    /// </summary>
    private static readonly TimeSpan ResumeMin = TimeSpan.FromHours(1);
    private readonly RestApiService _api;
    private readonly SessionService _session;
    private DispatcherTimer? _timer;
    private Task? _fetching;
    /// <summary>
    /// Which branch _fetching is fetching for. Without it the serialize in
    /// <see cref="RefreshAsync"/> would hand a just-switched-to branch the answer
    /// fetched for the previous one.
    /// </summary>
    private int _fetchingBranchSn;
    /// <summary>
    /// MinValue makes the first OnResume age check always pass, so the first resume fetches.
    /// </summary>
    private DateTime _lastFetchAt = DateTime.MinValue;
    private bool _overdue;
    private string _url = "";
    private int _count;
    /// <summary>
    /// The branch the stored warning belongs to; 0 until a fetch lands, so HasWarning is false
    /// until then.
    /// </summary>
    private int _warningBranchSn;
    private bool _isRefreshing;
    private string _statusText = "";
    private DispatcherTimer? _statusTimer;

    public BillingWarningService(RestApiService api, SessionService session)
    {
        _api = api;
        _session = session;
        RefreshCommand = new RelayCommand(
            () => RefreshNowAsync());
        ViewInvoicesCommand = new RelayCommand(OpenInvoices);
    }

    /// <summary>"I've paid — recheck now": re-fetch immediately, then say so.</summary>
    public ICommand RefreshCommand { get; }
    public ICommand ViewInvoicesCommand { get; }

    /// <summary>
    /// True only when the warning is for the branch that is current right now. The
    /// live re-check covers a warning that came back for a branch since switched away
    /// from, and a branch switch whose fetch has not landed yet.
    /// </summary>
    public bool HasWarning => _overdue && CurrentBranchSn() == _warningBranchSn;

    public string CountText => $"{_count} unpaid invoices";

    /// <summary>
    /// The "View & pay invoices" button's binding. False when the response carried
    /// no invoice link.
    /// </summary>
    public bool HasInvoiceUrl => !string.IsNullOrEmpty(_url);

    /// <summary>
    /// True while a manual refresh is in flight.
    /// </summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => SetProperty(ref _isRefreshing, value);
    }

    /// <summary>
    /// One-line result of the last manual refresh, shown under the banner: a
    /// "Checking…" line while it runs and the remaining unpaid count when the warning
    /// is still there. Cleared a few seconds later.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Begins the 6h poll and raises the property so a warning already stored
    /// shows at once rather than waiting a fetch away.
    /// </summary>
    public void Start()
    {
        // Raised before any fetch so a warning already held for this branch binds at once.
        RaiseWarningChanged();
        // A stored warning for a branch other than the current one is reloaded here.
        if (CurrentBranchSn() != _warningBranchSn)
        {
            _ = RefreshAsync();
        }

        // Start can be called more than once; only one poll timer is ever created.
        if (_timer != null)
        {
            return;
        }

        _timer = new DispatcherTimer { Interval = Period };
        _timer.Tick += (_, _) => _ = RefreshAsync();
        _timer.Start();
    }

    /// <summary>
    /// Called when the POS comes back into view: recheck if the branch changed or the
    /// status is at least an hour old.
    /// </summary>
    public void OnResume()
    {
        if (!_session.IsAuthenticated)
        {
            return;
        }
        // Skip only when both the branch is unchanged and the last fetch is under an hour old. A
        // branch switch always refetches, whatever its age.
        if (CurrentBranchSn() == _warningBranchSn && DateTime.UtcNow - _lastFetchAt < ResumeMin)
        {
            return;
        }
        _ = RefreshAsync();
    }

    /// <summary>
    /// Manual "I've paid — recheck now": runs the same fetch the poll uses, then
    /// confirms explicitly when the server says the warning is gone.
    /// </summary>
    public async Task RefreshNowAsync()
    {
        IsRefreshing = true;
        ShowStatus("Checking payment status...", autoClear: false);
        try
        {
            // ConfigureAwait(true) keeps the rest on the UI thread, where the bound properties and
            // the dialog are touched.
            await RefreshAsync().ConfigureAwait(true);
        }
        finally
        {
            IsRefreshing = false;
        }
        // HasWarning is read after the fetch, so a fetch dropped by a branch switch is judged
        // against the branch now current.
        if (!HasWarning)
        {
            ShowStatus("", autoClear: true);
            AlertDialog.Show("Payment confirmed. Thank you.", "PAYMENT");
        }
        else
        {
            ShowStatus(
                $"Still {_count} unpaid invoices. It may take a moment after payment.",
                autoClear: true);
        }
    }

    public void OpenInvoices()
    {
        // The link is opened only while the warning shows for the live branch, never from a
        // leftover URL.
        if (!HasWarning || string.IsNullOrEmpty(_url))
        {
            return;
        }
        try
        {
            // UseShellExecute hands the URL to the default browser; without it Process.Start would
            // try to run it as a file.
            Process.Start(new ProcessStartInfo { FileName = _url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Billing] open invoices failed: " + ex.Message);
            AlertDialog.Show("Could not open the invoice page: " + ex.Message, "System");
        }
    }

    /// <summary>
    /// The branch the cashier is working in right now. 0 with no session.
    /// </summary>
    private int CurrentBranchSn() => _session.CurrentBranch?.Sn ?? 0;

    /// <summary>
    /// Serializes fetches so a resume and the 6h Tick cannot stack, and so a
    /// RefreshNowAsync that arrives mid-flight awaits the fetch already running
    /// rather than racing a second GET. Joining an in-flight fetch happens only for
    /// the same branch — a branch switch starts a fetch of its own.
    /// </summary>
    private Task RefreshAsync()
    {
        var branchSn = CurrentBranchSn();
        // A fetch is joined only when it was started for the same branch; otherwise a new one
        // replaces _fetching.
        if (_fetching != null && _fetchingBranchSn == branchSn)
        {
            return _fetching;
        }
        var task = FetchOnceAsync(branchSn);
        _fetching = task;
        _fetchingBranchSn = branchSn;
        // The continuation clears the slot only if it still holds this task, so an older fetch
        // finishing late cannot erase a newer branch's fetch. It runs on the captured UI context,
        // the same thread that sets _fetching.
        _ = task.ContinueWith(
            t =>
            {
                if (ReferenceEquals(_fetching, t))
                {
                    _fetching = null;
                    _fetchingBranchSn = 0;
                }
            },
            TaskScheduler.FromCurrentSynchronizationContext());
        return task;
    }

    /// <summary>
    /// One GET against the endpoint with whatever token the session has at the
    /// time it runs, recorded for the branch it was started for.
    /// </summary>
    private async Task FetchOnceAsync(int branchSn)
    {
        var token = _session.AccessToken;
        // No token or no branch means nothing is fetched and the stored warning stays as it was.
        if (string.IsNullOrEmpty(token) || branchSn <= 0)
        {
            return;
        }
        // The time is stamped before the GET, so a failed fetch still counts toward OnResume's
        // one-hour wait.
        _lastFetchAt = DateTime.UtcNow;

        // A fetch re-derives the warning from the server alone, so a value stored
        // earlier must not stand in for a response that came back clean or errored.
        var overdue = false;
        var count = 0;
        var url = "";
        try
        {
            var resp = await _api.GetAsync("/Branch/billingWarning", token).ConfigureAwait(true);
            // A non-success status or a non-object body leaves overdue false, clearing the banner.
            if (resp.Status && resp.Response.ValueKind == JsonValueKind.Object)
            {
                var d = resp.Response;
                overdue = ReadBool(d, "overdue_warning");
                // Count and link are read only when overdue, so a clean response zeroes them.
                if (overdue)
                {
                    count = ReadInt(d, "total_outstanding_count");
                    url = ReadString(d, "invoice_url");
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Billing] warning fetch failed: " + ex.Message);
            // Fail open — a network blip must not flash a warning, and a stale
            // status must not linger either.
            overdue = false;
        }

        // The cashier may have switched while the GET was in flight; recording the
        // result against the new branch would mis-pin it.
        if (CurrentBranchSn() != branchSn)
        {
            return;
        }

        _overdue = overdue;
        _count = count;
        _url = url;
        _warningBranchSn = branchSn;
        RaiseWarningChanged();
    }

    private void RaiseWarningChanged()
    {
        RaisePropertyChanged(nameof(HasWarning));
        RaisePropertyChanged(nameof(CountText));
        RaisePropertyChanged(nameof(HasInvoiceUrl));
    }

    private void ShowStatus(string text, bool autoClear = true)
    {
        _statusTimer?.Stop();
        StatusText = text;
        // Empty text or autoClear false leaves the line as set, with no timer running.
        if (!autoClear || string.IsNullOrEmpty(text))
        {
            return;
        }

        // One timer is reused; ShowStatus stops it first, so each new message gets a full four
        // seconds.
        _statusTimer ??= CreateStatusTimer();
        _statusTimer.Start();
    }

    private DispatcherTimer CreateStatusTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            StatusText = "";
        };
        return timer;
    }

    /// <summary>
    /// Accepts true, a non-zero number, and the strings "true" and "1".
    /// </summary>
    private static bool ReadBool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v))
        {
            return false;
        }
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => string.Equals(v.GetString(), "true", StringComparison.Ordinal)
                || v.GetString() == "1",
            _ => false,
        };
    }

    private static int ReadInt(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v))
        {
            return 0;
        }
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt32(out var n) ? n : 0,
            JsonValueKind.String => int.TryParse(v.GetString(), out var n) ? n : 0,
            _ => 0,
        };
    }

    private static string ReadString(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
    }
}
