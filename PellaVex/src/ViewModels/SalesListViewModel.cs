/*
 * Backs a sales list screen. It loads sales for a chosen business-day range and totals the
 * completed ones. It also drives void, rollback, reprint, per-sale sync, whole-day upload and
 * download, server verification and day closing. Date and filter changes funnel into LoadAsync,
 * which uses a ticket counter so that only the newest query fills Rows. Data-changing actions
 * report through Notice and then reload. The Fix commands act on the VerifyRows that VerifyAsync
 * left behind, so Verify has to run before them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

public sealed class SalesListViewModel : ViewModelBase
{
    private readonly SaleRepository _sales;
    private readonly LocalPosRepository _local;
    private readonly SaleCancelService _cancel;
    private readonly ISaleTransport _transport;
    private readonly RestApiService _api;
    private readonly PrintOrchestrator _print;
    private readonly SessionService _session;
    private readonly ISaleRollbackHost _host;
    private readonly Branch _branch;
    private readonly SystemOption _options;
    private DateTime _beginDate = DateTime.Today;
    private DateTime _endDate = DateTime.Today;
    /// <summary>
    /// Empty means no payment-type filter; the value is passed unchanged to GetSalesAsync as the
    /// type argument.
    /// </summary>
    private string _filterType = "";
    private string _filterDailyId = "";
    private string _notice = "";
    /// <summary>
    /// Running totals over completed sales only; LoadAsync resets them to zero and rebuilds them on
    /// each load that is still current.
    /// </summary>
    private decimal _sumRoundedDue;
    private decimal _sumVoucher;
    private int _sumPax;
    /// <summary>
    /// Load ticket: each LoadAsync increments it, and a load whose ticket no longer equals it drops
    /// its results, so a slow earlier query cannot overwrite rows from a newer one.
    /// </summary>
    private int _load;
    private bool _verifyVisible;
    private int _verifyOk;
    private int _verifyLocalOnly;
    private int _verifyMismatch;
    private int _verifyRemoteOnly;
    /// <summary>
    /// Starts true so the view shows a loading state until the first current load finishes.
    /// </summary>
    private bool _isLoading = true;

    public event Action? RequestClose;

    public ObservableCollection<SaleRowViewModel> Rows { get; } = new();
    public ObservableCollection<string> PaymentTypes { get; } = new();
    public ObservableCollection<SaleVerifyRow> VerifyRows { get; } = new();

    public RelayCommand SearchCommand { get; }
    public RelayCommand<DateRange> ApplyRangeCommand { get; }
    public RelayCommand VoidCommand { get; }
    public RelayCommand<SaleRowViewModel> ReprintCommand { get; }
    public RelayCommand<SaleRowViewModel> RollbackCommand { get; }
    public RelayCommand<SaleRowViewModel> SyncCommand { get; }
    public RelayCommand<SaleRowViewModel> ToggleExpandCommand { get; }
    public RelayCommand<string> SetFilterTypeCommand { get; }
    public RelayCommand PrintSummaryCommand { get; }
    public RelayCommand PosToDbCommand { get; }
    public RelayCommand DbToPosCommand { get; }
    public RelayCommand VerifyCommand { get; }
    public RelayCommand FixLocalOnlyCommand { get; }
    public RelayCommand FixRemoteOnlyCommand { get; }
    public RelayCommand ClosingCommand { get; }
    public RelayCommand CloseVerifyCommand { get; }
    public RelayCommand CloseCommand { get; }

    public SalesListViewModel(
        SaleRepository sales,
        LocalPosRepository local,
        SaleCancelService cancel,
        ISaleTransport transport,
        RestApiService api,
        PrintOrchestrator print,
        SessionService session,
        ISaleRollbackHost host,
        Branch branch,
        SystemOption options)
    {
        _sales = sales;
        _local = local;
        _cancel = cancel;
        _transport = transport;
        _api = api;
        _print = print;
        _session = session;
        _host = host;
        _branch = branch;
        _options = options;

        SearchCommand = new RelayCommand(LoadAsync);
        ApplyRangeCommand = new RelayCommand<DateRange>(r =>
        {
            if (r != null)
                ApplyRange(r.Begin, r.End);
        });

        // Void is enabled only while some row is checked; LoadAsync hooks each row's Checked
        // change so this is re-queried as boxes toggle.
        VoidCommand = new RelayCommand(VoidAsync, () => Rows.Any(r => r.Checked));
        // The returned task is discarded, so the command returns at once and the async method runs
        // on its own.
        ReprintCommand = new RelayCommand<SaleRowViewModel>(row => _ = ReprintAsync(row));
        RollbackCommand = new RelayCommand<SaleRowViewModel>(row => _ = RollbackAsync(row));
        SyncCommand = new RelayCommand<SaleRowViewModel>(row => _ = SyncAsync(row));
        ToggleExpandCommand = new RelayCommand<SaleRowViewModel>(ToggleExpand);
        SetFilterTypeCommand = new RelayCommand<string>(OnFilterType);
        PrintSummaryCommand = new RelayCommand(PrintSummaryAsync);
        // Day-level sync needs a single-day range; RaiseDayCommands re-queries this whenever the
        // dates change.
        PosToDbCommand = new RelayCommand(PosToDbAsync, () => SaleDaySync.IsSingleDay(BeginDate, EndDate));
        DbToPosCommand = new RelayCommand(DbToPosAsync, () => SaleDaySync.IsSingleDay(BeginDate, EndDate));
        VerifyCommand = new RelayCommand(VerifyAsync);
        FixLocalOnlyCommand = new RelayCommand(FixLocalOnlyAsync, () => VerifyLocalOnly > 0);
        FixRemoteOnlyCommand = new RelayCommand(FixRemoteOnlyAsync, () => VerifyRemoteOnly > 0);
        ClosingCommand = new RelayCommand(CloseDayAsync, CanCloseDay);
        CloseVerifyCommand = new RelayCommand(() => VerifyVisible = false);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    /// <summary>
    /// Sets both dates through the fields rather than the setters, so changing both costs at most
    /// one reload instead of two; notifications are raised by hand.
    /// </summary>
    public void ApplyRange(DateTime begin, DateTime end)
    {
        var r = new DateRange(begin, end);
        // Compares only the date parts of the current values, so applying the range already shown
        // raises notifications but starts no reload.
        var changed = _beginDate.Date != r.Begin || _endDate.Date != r.End;
        _beginDate = r.Begin;
        _endDate = r.End;
        RaisePropertyChanged(nameof(BeginDate));
        RaisePropertyChanged(nameof(EndDate));
        RaiseDayCommands();
        if (changed)
            _ = LoadAsync();
    }

    public DateTime BeginDate
    {
        get => _beginDate;
        set
        {
            // SetProperty returns false for an unchanged value, which skips the reload; setting
            // both dates in turn starts two loads, and the ticket keeps only the second.
            if (!SetProperty(ref _beginDate, value))
                return;
            RaiseDayCommands();
            _ = LoadAsync();
        }
    }

    public DateTime EndDate
    {
        get => _endDate;
        set
        {
            if (!SetProperty(ref _endDate, value))
                return;
            RaiseDayCommands();
            _ = LoadAsync();
        }
    }

    public string FilterType
    {
        get => _filterType;
        private set => SetProperty(ref _filterType, value);
    }

    public string FilterDailyId
    {
        get => _filterDailyId;
        set => SetProperty(ref _filterDailyId, value);
    }

    public string Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    /// <summary>
    /// Formatted from the totals fields; LoadAsync raises change notifications for these after each
    /// rebuild, since they have no setters.
    /// </summary>
    public string SumRoundedText => Money.FormatRm(_sumRoundedDue);
    public string SumVoucherText => Money.FormatRm(_sumVoucher);
    public string SumPaxText => _sumPax.ToString(CultureInfo.InvariantCulture);
    public string CountText => $"Total ({Rows.Count})";

    /// <summary>
    /// Computed from FilterType, so OnFilterType raises its notification manually.
    /// </summary>
    public bool IsAllFilter => string.IsNullOrEmpty(FilterType);
    public bool IsSingleDay => SaleDaySync.IsSingleDay(BeginDate, EndDate);
    public string VerifySummary =>
        $"OK : {VerifyOk}   |   LOCAL ONLY : {VerifyLocalOnly}   |   MISMATCH : {VerifyMismatch}   |   REMOTE ONLY : {VerifyRemoteOnly}";
    public bool ShowFixLocal => VerifyLocalOnly > 0;
    public bool ShowFixRemote => VerifyRemoteOnly > 0;
    /// <summary>
    /// Plain auto-property; ApplyVerify raises its change notification explicitly.
    /// </summary>
    public bool VerifyAllMatch { get; private set; }

    public bool VerifyVisible
    {
        get => _verifyVisible;
        private set => SetProperty(ref _verifyVisible, value);
    }

    public int VerifyOk
    {
        get => _verifyOk;
        private set => SetProperty(ref _verifyOk, value);
    }

    public int VerifyLocalOnly
    {
        get => _verifyLocalOnly;
        private set => SetProperty(ref _verifyLocalOnly, value);
    }

    public int VerifyMismatch
    {
        get => _verifyMismatch;
        private set => SetProperty(ref _verifyMismatch, value);
    }

    public int VerifyRemoteOnly
    {
        get => _verifyRemoteOnly;
        private set => SetProperty(ref _verifyRemoteOnly, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public async Task LoadAsync()
    {
        // Takes this call's ticket before any await, so later calls supersede it.
        var ticket = Interlocked.Increment(ref _load);
        IsLoading = true;
        try
        {
            var begin = BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var end = EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The day strings are turned into a created-time window using the branch open and
            // close times, so a business day may reach past midnight.
            var (createdBegin, createdEnd) = BusinessDay.GetSalesCreatedRange(begin, end, _branch.OpenTime, _branch.CloseTime);
            var rows = await _sales.GetSalesAsync(createdBegin, createdEnd, FilterType, "", FilterDailyId.Trim());
            // A newer load started while this one awaited; leave the screen to it.
            if (ticket != _load)
                return;

            // Rows and totals are cleared only after the query succeeded, so a failed load keeps
            // the previous list on screen.
            Rows.Clear();
            _sumRoundedDue = 0;
            _sumVoucher = 0;
            _sumPax = 0;

            foreach (var sale in rows)
            {
                var vm = new SaleRowViewModel(sale);
                // Each new row gets its own handler, so checking or unchecking it re-evaluates
                // whether Void is available.
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(SaleRowViewModel.Checked))
                        VoidCommand.RaiseCanExecuteChanged();
                };
                Rows.Add(vm);
                // Every status is listed, but only Complete sales count toward totals; for
                // example, one complete sale of 10.00 and one void of 5.00 give a total of 10.00.
                if (sale.Status == EnumSaleStatus.Complete)
                {
                    _sumRoundedDue += sale.RoundedDue;
                    _sumVoucher += sale.AmountVoucher;
                    _sumPax += sale.PartySize;
                }
            }

            // The payment-type list is rebuilt only when no filter is active, so while a type is
            // selected the list still holds every type from the last unfiltered load and the user
            // can switch.
            if (string.IsNullOrEmpty(FilterType))
            {
                var types = rows.Select(s => s.Type).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct()
                    .OrderBy(t => t).ToList();
                PaymentTypes.Clear();
                foreach (var t in types)
                    PaymentTypes.Add(t);
            }

            RaisePropertyChanged(nameof(SumRoundedText));
            RaisePropertyChanged(nameof(SumVoucherText));
            RaisePropertyChanged(nameof(SumPaxText));
            RaisePropertyChanged(nameof(CountText));
            // Rows were replaced, so the checked state behind Void has changed.
            VoidCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are logged but not shown, so they cannot overwrite the
            // notice of the newer load.
            if (ticket == _load)
                Notice = ex.Message;
            AppLog.Error("[Sale] list load: " + ex.Message);
        }
        finally
        {
            // Only the current load clears the indicator, so an older load finishing does not hide
            // it while a newer one runs.
            if (ticket == _load)
                IsLoading = false;
        }
    }

    private void OnFilterType(string? type)
    {
        // Null maps to the empty string, which LoadAsync treats as all types.
        FilterType = type ?? "";
        RaisePropertyChanged(nameof(IsAllFilter));
        _ = LoadAsync();
    }

    private void ToggleExpand(SaleRowViewModel? row)
    {
        if (row != null)
            row.Expanded = !row.Expanded;
    }

    /// <summary>
    /// Voids every checked sale in one service call against today's cashup, then shows the service
    /// message and reloads.
    /// </summary>
    private async Task VoidAsync()
    {
        var selected = Rows.Where(r => r.Checked).Select(r => r.Sale).ToList();
        if (selected.Count == 0)
            return;

        // The password rule is evaluated over every listed sale and the branch Sn, not only over
        // the checked ones; a cancelled or wrong password stops the void.
        if (SaleListRules.NeedsVoidPassword(Rows.Select(r => r.Sale), _branch.Sn) && !PromptPassword())
            return;

        var cashup = await LoadCashupAsync();
        var result = await _cancel.VoidAsync(selected, cashup, _session.AccessToken);
        Notice = result.Message;
        await LoadAsync();
    }

    /// <summary>
    /// Checks run in order: row eligibility, password when the rule asks for one, then
    /// confirmation; only then is the cashup loaded and the rollback sent with the host.
    /// </summary>
    private async Task RollbackAsync(SaleRowViewModel? row)
    {
        if (row == null || !row.CanRollback)
            return;
        if (SaleListRules.NeedsRollbackPassword(row.Sale) && !PromptPassword())
            return;
        if (!ConfirmDialog.Ask(
                "Are you sure you rollback sale? Current sales are automatically voided and returned to the table?",
                "Rollback"))
            return;

        var cashup = await LoadCashupAsync();
        var result = await _cancel.RollbackAsync(row.Sale, _host, cashup, _session.AccessToken);
        Notice = result.Message;
        await LoadAsync();
    }

    /// <summary>
    /// Fetches all sales in the date range with empty type and daily-id arguments, so the printed
    /// summary ignores the on-screen filters.
    /// </summary>
    private async Task PrintSummaryAsync()
    {
        try
        {
            var beginDay = BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var endDay = EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var (createdBegin, createdEnd) =
                BusinessDay.GetSalesCreatedRange(beginDay, endDay, _branch.OpenTime, _branch.CloseTime);
            var sales = await _sales.GetSalesAsync(createdBegin, createdEnd, "", "", "").ConfigureAwait(true);
            var (printBegin, printEnd) = SaleListPrintDates.ForRange(beginDay, endDay);
            await _print.PrintSummaryAsync(sales, printBegin, printEnd, _options, _branch);
            Notice = "Print sent";
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[PRINT] sales summary: " + ex.Message);
        }
    }

    /// <summary>Prints the daily summary when closing, if DailyPrintout is enabled.</summary>
    private async Task PrintEodIfEnabledAsync(IReadOnlyList<PosSale>? sales)
    {
        // When closing, the printout uses the dates from ForNow rather than the closed day's
        // range; a null list prints as an empty one.
        if (!_options.DailyPrintout)
            return;
        var (printBegin, printEnd) = SaleListPrintDates.ForNow();
        await _print.PrintSummaryAsync(sales ?? Array.Empty<PosSale>(), printBegin, printEnd, _options, _branch);
    }

    private async Task ReprintAsync(SaleRowViewModel? row)
    {
        if (row == null || !row.CanReprint)
            return;
        try
        {
            PosOrder? order = null;
            // Only a positive OrderId is looked up locally; an order with no items is treated as
            // absent, so the receipt prints from the sale alone.
            if (row.Sale.OrderId > 0)
            {
                order = await _local.GetOrderAsync(row.Sale.OrderId).ConfigureAwait(true);
                if (order != null && order.Items.Count <= 0)
                    order = null;
            }

            await _print.ReprintReceiptAsync(row.Sale, order, _options, _branch);
            Notice = "Reprint sent";
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[PRINT] sale reprint: " + ex.Message);
        }
    }

    private async Task SyncAsync(SaleRowViewModel? row)
    {
        if (row == null || !row.CanSync)
            return;
        try
        {
            // Posts just this sale and reads the first returned map; a missing map or non-positive
            // server SaleId counts as failure and nothing is stored.
            var maps = await _transport.PostSync2Async([row.Sale], _session.AccessToken, default).ConfigureAwait(true);
            var map = maps.FirstOrDefault();
            if (map == null || map.SaleId <= 0)
            {
                Notice = "Sync failed";
                return;
            }

            // Uses the local id from the map when it is positive, otherwise the sale's own Id; the
            // in-memory sale is then updated and the row refreshed without a full reload.
            await _sales.UpdateSaleSyncedAndSaleIdAsync(map.Id > 0 ? map.Id : row.Sale.Id, map.SaleId).ConfigureAwait(true);
            row.Sale.Synced = 1;
            row.Sale.SaleId = map.SaleId;
            row.Refresh();
            Notice = "Synced";
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
    }

    /// <summary>
    /// Always today's business-day cashup, derived from the branch close time, whatever range is on
    /// screen.
    /// </summary>
    private Task<PosCashup> LoadCashupAsync() =>
        _sales.GetOrCreateCashupAsync(BusinessDay.GetToday(_branch.CloseTime));

    /// <summary>
    /// Everything that depends on the date range being a single day is re-announced together.
    /// </summary>
    private void RaiseDayCommands()
    {
        RaisePropertyChanged(nameof(IsSingleDay));
        PosToDbCommand.RaiseCanExecuteChanged();
        DbToPosCommand.RaiseCanExecuteChanged();
        ClosingCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Closing needs a single-day range that is not today's business day.
    /// </summary>
    private bool CanCloseDay()
    {
        var begin = BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return SaleDaySync.IsSingleDay(BeginDate, EndDate) &&
               begin != BusinessDay.GetToday(_branch.CloseTime);
    }

    private async Task CloseDayAsync()
    {
        // Rechecked inside the method, because the command can be executed whatever its CanExecute
        // result was.
        if (!CanCloseDay())
            return;
        try
        {
            var day = BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var cashup = await _sales.GetCashupAsync(day);
            // The day must already be open, judged with the Cashless option, before it can be
            // closed.
            if (!CashupDayService.IsOpened(cashup, _options.Cashless))
            {
                Notice = "Open business first";
                return;
            }

            var (createdBegin, createdEnd) = BusinessDay.GetSalesCreatedRange(day, day, _branch.OpenTime, _branch.CloseTime);
            var sales = await _sales.GetSalesAsync(createdBegin, createdEnd, "", "", "");
            var vm = new CashupCloseViewModel(cashup, _options, _branch, sales);
            var win = new CashupCloseWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow };
            // Anything but an explicit confirmation in the close window leaves the day open.
            if (DialogChrome.Show(win) != true)
                return;

            // Closes first, then prints; a printing error is caught below, after the close has
            // already happened.
            var svc = new CashupDayService(_sales, _transport);
            await svc.CloseAsync(cashup, _session.AccessToken);
            await PrintEodIfEnabledAsync(sales);
            Notice = "Business closed";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
    }

    /// <summary>
    /// Uploads the selected single day from the local store through the API after the developer
    /// warning is confirmed, then reloads.
    /// </summary>
    private async Task PosToDbAsync()
    {
        if (!SaleDaySync.IsSingleDay(BeginDate, EndDate))
            return;
        if (!ConfirmDialog.Ask(DeveloperWarning(), "POS → DB"))
            return;
        try
        {
            await SaleDaySync.UploadDayAsync(_api, _sales, BeginDate, _session.AccessToken).ConfigureAwait(true);
            Notice = "Success";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
    }

    private async Task DbToPosAsync()
    {
        if (!SaleDaySync.IsSingleDay(BeginDate, EndDate))
            return;
        if (!ConfirmDialog.Ask(DeveloperWarning(), "DB → POS"))
            return;
        // A second guard after the warning; it returns false on cancel or a wrong password, and
        // the day is then left untouched.
        if (!await DataWipeGuard.ConfirmWipeIfUnsyncedAsync(_sales, "DB -> POS"))
        {
            Notice = "Cancelled or wrong password";
            return;
        }

        try
        {
            var day = BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var imported = await SaleDaySync.DownloadDayAsync(_api, _sales, day, _branch.OpenTime, _branch.CloseTime, _session.AccessToken).ConfigureAwait(true);
            // Sales the server returned as unreadable JSON are counted as skipped and reported
            // instead of failing the whole import.
            Notice = imported.Skipped > 0
                ? $"Imported {imported.Imported}, skipped {imported.Skipped} (invalid JSON on server)"
                : "Success";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
    }

    private async Task VerifyAsync()
    {
        try
        {
            // Compares the rows currently loaded, which reflect any active type or daily-id
            // filter, against the server for the same dates.
            var snapshot = await SaleDaySync.VerifyAsync(
                _api,
                Rows.Select(row => row.Sale).ToList(),
                BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _session.AccessToken);
            ApplyVerify(snapshot);
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
    }

    private async Task FixLocalOnlyAsync()
    {
        // Local ids of LOCAL_ONLY rows from the last verification; non-positive ids are ignored.
        var ids = VerifyRows
            .Where(row => row.StatusType == "LOCAL_ONLY" && row.LocalId > 0)
            .Select(row => row.LocalId)
            .Distinct()
            .ToHashSet();
        // Matched against the loaded rows, so a sale that has since left the list (after a reload
        // or filter change) is not sent.
        var sales = Rows.Select(row => row.Sale)
            .Where(sale => ids.Contains(sale.Id))
            .ToList();
        if (sales.Count == 0)
        {
            Notice = "There is no LOCAL ONLY record to sync.";
            return;
        }

        if (!ConfirmDialog.Ask(
                UiText.CurrentLang switch
                {
                    "ko" => $"LOCAL ONLY 매출 {sales.Count}건을 서버로 동기화하시겠습니까?\n\n개발자 허가 없이 사용하지 마십시오.",
                    "cn" => $"将 {sales.Count} 条 LOCAL ONLY 销售记录同步到服务器吗？\n\n未经开发者许可请勿使用。",
                    _ => $"Sync {sales.Count} LOCAL ONLY sales to server?\n\nDo not use without developer permission."
                },
                "POS → DB"))
        {
            return;
        }

        try
        {
            await SaleDaySync.FixLocalOnlyAsync(_transport, _sales, sales, _session.AccessToken);
            Notice = UiText.CurrentLang switch
            {
                "ko" => "동기화가 완료되었습니다.",
                "cn" => "同步已完成。",
                _ => "Sync completed."
            };
            // The panel is hidden and the counts stay stale until Verify is run again.
            VerifyVisible = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
    }

    private async Task FixRemoteOnlyAsync()
    {
        // Distinct positive server sale ids of REMOTE_ONLY rows are downloaded; local matching is
        // not needed here.
        var ids = VerifyRows
            .Where(row => row.StatusType == "REMOTE_ONLY" && row.RemoteSaleId > 0)
            .Select(row => row.RemoteSaleId)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            Notice = "No REMOTE ONLY record found";
            return;
        }

        if (!ConfirmDialog.Ask(
                UiText.CurrentLang switch
                {
                    "ko" => $"REMOTE ONLY 매출 {ids.Count}건을 서버에서 POS로 내려받으시겠습니까?\n\n개발자 허가 없이 사용하지 마십시오.",
                    "cn" => $"将 {ids.Count} 条 REMOTE ONLY 销售记录从服务器下载到 POS 吗？\n\n未经开发者许可请勿使用。",
                    _ => $"Download {ids.Count} REMOTE ONLY sales from server to POS?\n\nDo not use without developer permission."
                },
                "DB → POS"))
        {
            return;
        }

        try
        {
            var imported = await SaleDaySync.FixRemoteOnlyAsync(_api, _sales, ids, _session.AccessToken);
            Notice = UiText.CurrentLang switch
            {
                "ko" => $"REMOTE ONLY 동기화가 완료되었습니다. ({imported}건)",
                "cn" => $"REMOTE ONLY 同步完成。({imported} 条)",
                _ => $"REMOTE ONLY sync completed. ({imported})"
            };
            VerifyVisible = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
        }
    }

    /// <summary>
    /// Copies the snapshot counts, refills VerifyRows, shows the panel and re-queries both Fix
    /// commands, whose enablement reads these counts.
    /// </summary>
    private void ApplyVerify(SaleVerifySnapshot snapshot)
    {
        VerifyOk = snapshot.Ok;
        VerifyLocalOnly = snapshot.LocalOnly;
        VerifyMismatch = snapshot.Mismatch;
        VerifyRemoteOnly = snapshot.RemoteOnly;
        RaisePropertyChanged(nameof(VerifySummary));
        VerifyRows.Clear();
        foreach (var row in snapshot.Rows)
            VerifyRows.Add(row);
        // All-match is derived from the number of listed rows, not from the counts.
        VerifyAllMatch = snapshot.Rows.Count == 0;
        RaisePropertyChanged(nameof(VerifyAllMatch));
        RaisePropertyChanged(nameof(ShowFixLocal));
        RaisePropertyChanged(nameof(ShowFixRemote));
        VerifyVisible = true;
        FixLocalOnlyCommand.RaiseCanExecuteChanged();
        FixRemoteOnlyCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unknown language codes fall back to the English text.
    /// </summary>
    private static string DeveloperWarning() =>
        UiText.CurrentLang switch
        {
            "ko" => "개발자의 허가 없이 사용하지 마십시오. 계속하시겠습니까?",
            "cn" => "未经开发者许可请勿使用。您想继续吗？",
            _ => "Do not use without developer permission. Would you like to proceed?"
        };

    /// <summary>
    /// Modal prompt owned by the main window; cancelling returns false, otherwise the entry is
    /// checked against the branch Pospw by PosPassword.Matches.
    /// </summary>
    private bool PromptPassword()
    {
        var dlg = new TextPromptWindow("Password", "Please Keyin Password", "", true)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (DialogChrome.Show(dlg) != true)
            return false;
        return PosPassword.Matches(dlg.Result, _branch.Pospw);
    }
}
