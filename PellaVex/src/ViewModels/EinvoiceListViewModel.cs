/*
 * Lists a branch's sales for a date range as e-invoice rows, with keyword and "unsubmitted only"
 * filters, paging of 100 rows, and two overlays: a buyer-details request form and a three-step
 * consolidated-submission wizard. Loaded rows are kept in _allRows; RebuildFiltered narrows them
 * into _filtered, and ShowPage copies one page of that into the bound Rows collection. Changing
 * the date range reloads from SaleRepository, while filter changes only re-run the filter and
 * reset to the first page. Only one overlay is open at a time, and most actions report their
 * result through Notice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class EinvoiceListViewModel : ViewModelBase
{
    /// <summary>
    /// Rows shown per page; used by both ShowPage and TotalPages.
    /// </summary>
    private const int PageSize = 100;
    private readonly SaleRepository _sales;
    private readonly Branch _branch;
    /// <summary>
    /// Every row from the last successful load, before any filter is applied.
    /// </summary>
    private readonly List<EinvoiceRowViewModel> _allRows = [];
    /// <summary>
    /// The filtered subset of _allRows that paging slices from; rebuilt whenever a filter or the
    /// data changes.
    /// </summary>
    private readonly List<EinvoiceRowViewModel> _filtered = [];
    private DateTime _beginDate = DateTime.Today;
    private DateTime _endDate = DateTime.Today;
    private string _keyword = "";
    private bool _showUnsubmittedOnly;
    private bool _allChecked;
    private bool _isRequestOpen;
    private bool _isWizardOpen;
    private bool _isIndividual = true;
    private bool _isIdNric = true;
    private string _notice = "";
    private string _buyerIdType = "NRIC";
    private string _buyerNric = "";
    private string _buyerTin = "";
    private string _buyerBrn = "";
    private string _buyerName = "";
    private string _buyerAddress = "";
    private string _buyerCity = "";
    private string _buyerPostal = "";
    private string _buyerStateCode = "10";
    private string _buyerPhone = "";
    private string _buyerEmail = "";
    /// <summary>
    /// Zero-based page index into _filtered.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// Wizard step, kept between 1 and 3 by WizardNext and WizardBack.
    /// </summary>
    private int _wizardStep = 1;
    private EinvoiceWizardMonth _wizardMonth;
    private int _wizardTotalSales;
    private int _wizardEligibleSales;
    private int _wizardAlreadySubmitted;

    public EinvoiceListViewModel(SaleRepository sales, Branch branch)
    {
        _sales = sales;
        _branch = branch;
        // Months are built once per view model, so the list does not roll over if the view stays
        // open into a new month.
        WizardMonths = BuildWizardMonths();
        // Preselects the first entry, which is the most recent complete month.
        _wizardMonth = WizardMonths.FirstOrDefault()!;
        SearchCommand = new RelayCommand(ApplyFilter);
        RefreshCommand = new RelayCommand(() => LoadAsync());
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
        IndividualCommand = new RelayCommand(() => SetMode(true));
        ConsolidatedCommand = new RelayCommand(() => SetMode(false));
        PrintSummaryCommand = new RelayCommand(() => Notice = "Print Summary. FIELD TEST REQUIRED for LHDN.");
        WizardCommand = new RelayCommand(OpenWizard);
        IssueCommand = new RelayCommand<EinvoiceRowViewModel>(OpenRequest);
        RefreshQrCommand = new RelayCommand<EinvoiceRowViewModel>(_ => Notice = "Refresh QR. FIELD TEST REQUIRED for LHDN.");
        ActionCommand = new RelayCommand<EinvoiceRowViewModel>(_ => Notice = "Credit / Refund. FIELD TEST REQUIRED for LHDN.");
        CloseOverlayCommand = new RelayCommand(CloseOverlays);
        SubmitRequestCommand = new RelayCommand(SubmitRequest);
        WizardNextCommand = new RelayCommand(WizardNext);
        WizardBackCommand = new RelayCommand(WizardBack);
        WizardSubmitCommand = new RelayCommand(() =>
        {
            Notice = "Consolidated submit is queued. FIELD TEST REQUIRED for LHDN.";
            CloseOverlays();
        });
        // The paging commands' can-execute checks are re-evaluated through RaisePage after every
        // page change.
        PrevPageCommand = new RelayCommand(() => GoPage(_currentPage - 1), () => _currentPage > 0);
        NextPageCommand = new RelayCommand(() => GoPage(_currentPage + 1), () => _currentPage + 1 < TotalPages);
        // The first load is started but not awaited; the constructor returns before any rows
        // arrive.
        _ = LoadAsync();
    }

    public event Action? RequestClose;
    public ObservableCollection<EinvoiceRowViewModel> Rows { get; } = [];
    public IReadOnlyList<string> IdTypes { get; } = ["NRIC", "BRN"];
    public IReadOnlyList<EinvoiceStateOption> States { get; } =
    [
        new("01", "Johor"),
        new("02", "Kedah"),
        new("03", "Kelantan"),
        new("04", "Melaka"),
        new("05", "Negeri Sembilan"),
        new("06", "Pahang"),
        new("07", "Pulau Pinang"),
        new("08", "Perak"),
        new("09", "Perlis"),
        new("10", "Selangor"),
        new("11", "Terengganu"),
        new("12", "Sabah"),
        new("13", "Sarawak"),
        new("14", "Wilayah Persekutuan Kuala Lumpur"),
        new("15", "Wilayah Persekutuan Labuan"),
        new("16", "Wilayah Persekutuan Putrajaya"),
        new("17", "Not Applicable")
    ];
    public IReadOnlyList<EinvoiceWizardMonth> WizardMonths { get; }
    public RelayCommand SearchCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand IndividualCommand { get; }
    public RelayCommand ConsolidatedCommand { get; }
    public RelayCommand PrintSummaryCommand { get; }
    public RelayCommand WizardCommand { get; }
    public RelayCommand<EinvoiceRowViewModel> IssueCommand { get; }
    public RelayCommand<EinvoiceRowViewModel> RefreshQrCommand { get; }
    public RelayCommand<EinvoiceRowViewModel> ActionCommand { get; }
    public RelayCommand CloseOverlayCommand { get; }
    public RelayCommand SubmitRequestCommand { get; }
    public RelayCommand WizardNextCommand { get; }
    public RelayCommand WizardBackCommand { get; }
    public RelayCommand WizardSubmitCommand { get; }
    public RelayCommand PrevPageCommand { get; }
    public RelayCommand NextPageCommand { get; }

    public DateTime BeginDate
    {
        get => _beginDate;
        set
        {
            // Reloads only when the value actually changes, so setting the same date does not
            // query again.
            if (SetProperty(ref _beginDate, value)) _ = LoadAsync();
        }
    }

    public DateTime EndDate
    {
        get => _endDate;
        set
        {
            if (SetProperty(ref _endDate, value)) _ = LoadAsync();
        }
    }

    public string Keyword
    {
        get => _keyword;
        // Typing does not filter; the keyword is applied only when SearchCommand runs ApplyFilter.
        set => SetProperty(ref _keyword, value);
    }

    public bool ShowUnsubmittedOnly
    {
        get => _showUnsubmittedOnly;
        set
        {
            if (SetProperty(ref _showUnsubmittedOnly, value)) ApplyFilter();
        }
    }

    public bool AllChecked
    {
        get => _allChecked;
        set
        {
            // Checks or unchecks only the rows on the current page that allow checking; rows on
            // other pages keep their state.
            if (!SetProperty(ref _allChecked, value)) return;
            foreach (var row in Rows)
            {
                if (row.CanCheck) row.Checked = value;
            }
        }
    }

    public bool IsIndividual
    {
        get => _isIndividual;
        private set
        {
            // IsConsolidated is derived, so it is raised here to keep both mode bindings in step.
            if (SetProperty(ref _isIndividual, value)) RaisePropertyChanged(nameof(IsConsolidated));
        }
    }

    public bool IsConsolidated => !_isIndividual;

    public bool IsRequestOpen
    {
        get => _isRequestOpen;
        private set => SetProperty(ref _isRequestOpen, value);
    }

    public bool IsWizardOpen
    {
        get => _isWizardOpen;
        private set => SetProperty(ref _isWizardOpen, value);
    }

    public bool IsIdNric
    {
        get => _isIdNric;
        private set
        {
            if (SetProperty(ref _isIdNric, value)) RaisePropertyChanged(nameof(IsIdBrn));
        }
    }

    public bool IsIdBrn => !_isIdNric;

    public string BuyerIdType
    {
        get => _buyerIdType;
        set
        {
            // IsIdNric is true only for the exact string "NRIC"; any other value, such as "BRN",
            // switches the form to BRN mode.
            if (SetProperty(ref _buyerIdType, value)) IsIdNric = value == "NRIC";
        }
    }

    public string BuyerNric
    {
        get => _buyerNric;
        set => SetProperty(ref _buyerNric, value);
    }

    public string BuyerTin
    {
        get => _buyerTin;
        set => SetProperty(ref _buyerTin, value);
    }

    public string BuyerBrn
    {
        get => _buyerBrn;
        set => SetProperty(ref _buyerBrn, value);
    }

    public string BuyerName
    {
        get => _buyerName;
        set => SetProperty(ref _buyerName, value);
    }

    public string BuyerAddress
    {
        get => _buyerAddress;
        set => SetProperty(ref _buyerAddress, value);
    }

    public string BuyerCity
    {
        get => _buyerCity;
        set => SetProperty(ref _buyerCity, value);
    }

    public string BuyerPostal
    {
        get => _buyerPostal;
        set => SetProperty(ref _buyerPostal, value);
    }

    public string BuyerStateCode
    {
        get => _buyerStateCode;
        set => SetProperty(ref _buyerStateCode, value);
    }

    public string BuyerPhone
    {
        get => _buyerPhone;
        set => SetProperty(ref _buyerPhone, value);
    }

    public string BuyerEmail
    {
        get => _buyerEmail;
        set => SetProperty(ref _buyerEmail, value);
    }

    public string Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    /// <summary>
    /// Empty when there is a single page, so the pager text disappears along with ShowPager.
    /// </summary>
    public string PageText => TotalPages > 1 ? $"Page {_currentPage + 1} / {TotalPages}" : "";
    public bool ShowPager => TotalPages > 1;
    public bool HasRows => Rows.Count > 0;
    public bool NoRows => Rows.Count == 0;

    public int WizardStep => _wizardStep;
    public bool IsWizardStep1 => _wizardStep == 1;
    public bool IsWizardStep2 => _wizardStep == 2;
    public bool IsWizardStep3 => _wizardStep == 3;

    public EinvoiceWizardMonth WizardMonth
    {
        get => _wizardMonth;
        set
        {
            if (SetProperty(ref _wizardMonth, value)) RaisePropertyChanged(nameof(WizardPeriodText));
        }
    }

    /// <summary>
    /// Formats the selected month as its first and last day, or an empty string when no month is
    /// selected.
    /// </summary>
    public string WizardPeriodText => WizardMonth is null ? "" : $"Period: {WizardMonth.Start:yyyy-MM-dd} ~ {WizardMonth.End:yyyy-MM-dd}";

    public int WizardTotalSales
    {
        get => _wizardTotalSales;
        private set => SetProperty(ref _wizardTotalSales, value);
    }

    public int WizardEligibleSales
    {
        get => _wizardEligibleSales;
        private set => SetProperty(ref _wizardEligibleSales, value);
    }

    public int WizardAlreadySubmitted
    {
        get => _wizardAlreadySubmitted;
        private set => SetProperty(ref _wizardAlreadySubmitted, value);
    }

    /// <summary>
    /// At least 1 even with no rows; for example, 250 filtered rows give ceil(2.5) = 3 pages, and 0
    /// rows give 1 page.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(_filtered.Count / (double)PageSize));

    /// <summary>
    /// Turns the two picked calendar days into sale creation bounds by passing them, with the
    /// branch's open and close times, to BusinessDay.GetSalesCreatedRange, then replaces all rows
    /// and reapplies the filter. On failure the message goes to Notice and the log, and the rows
    /// from the previous load stay in place.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var (from, to) = BusinessDay.GetSalesCreatedRange(
                BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _branch.OpenTime,
                _branch.CloseTime);
            // ConfigureAwait(true) resumes on the captured context, so the list and Rows updates
            // that follow run where the bindings observe them.
            var sales = await _sales.GetSalesAsync(from, to).ConfigureAwait(true);

            _allRows.Clear();
            foreach (var sale in sales)
            {
                // Each row is built from its sale together with the branch's Sn.
                _allRows.Add(new EinvoiceRowViewModel(sale, _branch.Sn));
            }

            ApplyFilter();
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error($"[Einvoice] list load: {ex.Message}");
        }
    }

    /// <summary>
    /// Switching between individual and consolidated mode also clears any earlier notice.
    /// </summary>
    private void SetMode(bool individual)
    {
        IsIndividual = individual;
        Notice = "";
    }

    /// <summary>
    /// Any filter or data change goes back to the first page and clears the header checkbox. The
    /// field is set directly rather than through AllChecked, so row check states are not touched,
    /// and the change is then raised by hand.
    /// </summary>
    private void ApplyFilter()
    {
        _currentPage = 0;
        RebuildFiltered();
        _allChecked = false;
        RaisePropertyChanged(nameof(AllChecked));
        ShowPage();
    }

    private void GoPage(int page)
    {
        // Clamps the target page into range, so stepping past either end stays on the first or
        // last page.
        _currentPage = Math.Clamp(page, 0, Math.Max(0, TotalPages - 1));
        ShowPage();
    }

    private void RebuildFiltered()
    {
        // A blank or whitespace-only keyword applies no text filter.
        var keyword = Keyword.Trim();
        IEnumerable<EinvoiceRowViewModel> filtered = _allRows;
        if (keyword.Length > 0)
        {
            // A row matches when its invoice number or its sale sequence number contains the
            // keyword, ignoring case; for example, the keyword "12" matches sequence 1205.
            filtered = filtered.Where(r => r.InvoiceNumber.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || r.Sale.Sequence.ToString(CultureInfo.InvariantCulture).Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }
        if (ShowUnsubmittedOnly)
        {
            // A row counts as unsubmitted when its status text is empty.
            filtered = filtered.Where(r => r.Status.Length == 0);
        }

        _filtered.Clear();
        _filtered.AddRange(filtered);
    }

    private void ShowPage()
    {
        // Takes the current page's slice; for example, page index 2 covers filtered rows 200
        // through 299.
        var pageRows = _filtered
            .Skip(_currentPage * PageSize)
            .Take(PageSize)
            .ToList();
        Rows.Clear();
        foreach (var row in pageRows)
        {
            Rows.Add(row);
        }

        // Every page change raises the pager and empty-state properties and refreshes both paging
        // commands.
        RaisePage();
    }

    private void RaisePage()
    {
        RaisePropertyChanged(nameof(PageText));
        RaisePropertyChanged(nameof(ShowPager));
        RaisePropertyChanged(nameof(HasRows));
        RaisePropertyChanged(nameof(NoRows));
        PrevPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
    }

    private void OpenRequest(EinvoiceRowViewModel? row)
    {
        // Ignores a null row or one whose CanIssue is false. Otherwise it resets every buyer field
        // to its default (NRIC type, state code "10", the Selangor entry in States) and closes the
        // wizard so that only the request form is shown.
        if (row is null || !row.CanIssue) return;
        BuyerIdType = "NRIC";
        BuyerNric = "";
        BuyerTin = "";
        BuyerBrn = "";
        BuyerName = "";
        BuyerAddress = "";
        BuyerCity = "";
        BuyerPostal = "";
        BuyerStateCode = "10";
        BuyerPhone = "";
        BuyerEmail = "";
        IsWizardOpen = false;
        IsRequestOpen = true;
        Notice = "";
    }

    /// <summary>
    /// Checks run in order and stop at the first missing field, which is reported in Notice. In
    /// NRIC mode the NRIC is required; in BRN mode the TIN is required rather than the BRN. Phone
    /// and email are optional. When all checks pass, the form closes.
    /// </summary>
    private void SubmitRequest()
    {
        if (IsIdNric && string.IsNullOrWhiteSpace(BuyerNric)) { Notice = "NRIC is required"; return; }
        if (IsIdBrn && string.IsNullOrWhiteSpace(BuyerTin)) { Notice = "TIN is required"; return; }
        if (string.IsNullOrWhiteSpace(BuyerName)) { Notice = "Name is required"; return; }
        if (string.IsNullOrWhiteSpace(BuyerAddress)) { Notice = "Address is required"; return; }
        if (string.IsNullOrWhiteSpace(BuyerCity)) { Notice = "City is required"; return; }
        if (string.IsNullOrWhiteSpace(BuyerPostal)) { Notice = "Postal is required"; return; }
        if (string.IsNullOrWhiteSpace(BuyerStateCode)) { Notice = "State is required"; return; }
        Notice = "Submit is queued. FIELD TEST REQUIRED for LHDN.";
        CloseOverlays();
    }

    private void OpenWizard()
    {
        // Always restarts at step 1. The step is written to the field directly, so RaiseWizard
        // below publishes it.
        _wizardStep = 1;
        // Restores a selection if the month has been cleared.
        WizardMonth ??= WizardMonths.FirstOrDefault()!;
        IsRequestOpen = false;
        IsWizardOpen = true;
        Notice = "";
        RaiseWizard();
    }

    private void WizardNext()
    {
        if (_wizardStep == 1)
        {
            // The count query starts but is not awaited, so step 2 appears at once and its totals
            // fill in when the query completes.
            _ = FillWizardCheckAsync();
            _wizardStep = 2;
            RaiseWizard();
            return;
        }

        // Step 3 is the last; calling Next there does nothing.
        if (_wizardStep == 2)
        {
            _wizardStep = 3;
            RaiseWizard();
        }
    }

    private void WizardBack()
    {
        // Back stops at step 1.
        if (_wizardStep > 1)
        {
            _wizardStep--;
            RaiseWizard();
        }
    }

    private async Task FillWizardCheckAsync()
    {
        // Reads the month once, so the counts belong to the month selected when the query began.
        var month = WizardMonth;
        if (month is null) return;
        var (from, to) = BusinessDay.GetSalesCreatedRange(
            month.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            month.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _branch.OpenTime,
            _branch.CloseTime);
        var sales = await _sales.GetSalesAsync(from, to).ConfigureAwait(true);
        WizardTotalSales = sales.Count;
        // A sale counts as already submitted only when ResolveStatus returns "accepted"; every
        // other sale counts as eligible. For example, 40 sales with 15 accepted give 25 eligible.
        WizardAlreadySubmitted = sales.Count(s => EinvoiceRowViewModel.ResolveStatus(s) == "accepted");
        WizardEligibleSales = sales.Count - WizardAlreadySubmitted;
    }

    /// <summary>
    /// Raises every wizard step flag together with the period text, since the step is changed
    /// through its field rather than a property setter.
    /// </summary>
    private void RaiseWizard()
    {
        RaisePropertyChanged(nameof(WizardStep));
        RaisePropertyChanged(nameof(IsWizardStep1));
        RaisePropertyChanged(nameof(IsWizardStep2));
        RaisePropertyChanged(nameof(IsWizardStep3));
        RaisePropertyChanged(nameof(WizardPeriodText));
    }

    private void CloseOverlays()
    {
        IsRequestOpen = false;
        IsWizardOpen = false;
    }

    /// <summary>
    /// Builds twelve whole calendar months, starting with the month before the current one and
    /// going backwards. For example, in March the list runs from February back to March of the
    /// previous year. Each month ends the day before the next month begins, so a leap-year February
    /// ends on the 29th.
    /// </summary>
    private static List<EinvoiceWizardMonth> BuildWizardMonths()
    {
        var rows = new List<EinvoiceWizardMonth>();
        var current = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var previous = current.AddMonths(-1);
        for (var i = 0; i < 12; i++)
        {
            var start = previous.AddMonths(-i);
            var end = start.AddMonths(1).AddDays(-1);
            rows.Add(new EinvoiceWizardMonth(start.ToString("yyyy / MM", CultureInfo.InvariantCulture), start, end));
        }

        return rows;
    }
}

/// <summary>
/// A wizard month choice: the "yyyy / MM" label shown in the picker plus the first and last day of
/// that month.
/// </summary>
public sealed record EinvoiceWizardMonth(string Label, DateTime Start, DateTime End);

/// <summary>
/// A state option pairing the code stored in BuyerStateCode with its display name.
/// </summary>
public sealed record EinvoiceStateOption(string Code, string Name);
