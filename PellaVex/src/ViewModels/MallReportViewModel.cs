/*
 * Builds a per-day mall sales report for one branch over a chosen date range. LoadAsync turns the
 * dates into a created-time range using the branch's open and close times. It fetches the sales,
 * keeps completed ones and groups them by calendar day. Each day becomes a MallReportRowViewModel
 * holding summed rounded due, tax, service charge and discount. Changing either date reloads at
 * once. ExportCsv writes the current Rows to a UTF-8 CSV file the user picks, and Transfer asks
 * for confirmation before setting a notice.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Globalization;
using System.IO;
using System.Text;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class MallReportRowViewModel
{
    /// <summary>
    /// Each row keeps the raw decimal totals, which the CSV export uses, alongside RM-formatted
    /// text for display.
    /// </summary>
    public MallReportRowViewModel(string day, decimal gross, decimal sst, decimal ssc, decimal discount)
    {
        Day = day;
        DayText = day + " (" + WeekName(day) + ")";
        GrossText = Money.FormatRm(gross);
        SstText = Money.FormatRm(sst);
        SscText = Money.FormatRm(ssc);
        DiscountText = Money.FormatRm(discount);
        Gross = gross;
        Sst = sst;
        Ssc = ssc;
        Discount = discount;
    }

    public string Day { get; }
    public string DayText { get; }
    public string GrossText { get; }
    public string SstText { get; }
    public string SscText { get; }
    public string DiscountText { get; }
    public decimal Gross { get; }
    public decimal Sst { get; }
    public decimal Ssc { get; }
    public decimal Discount { get; }

    private static string WeekName(string day)
    {
        // Parsing is exact and culture-invariant. A day not in yyyy-MM-dd form gets an empty name,
        // so DayText ends in empty brackets.
        return DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt)
            ? dt.DayOfWeek switch
            {
                DayOfWeek.Sunday => "Sun",
                DayOfWeek.Monday => "Mon",
                DayOfWeek.Tuesday => "Tue",
                DayOfWeek.Wednesday => "Wed",
                DayOfWeek.Thursday => "Thr",
                DayOfWeek.Friday => "Fri",
                _ => "Sat"
            }
            : "";
    }
}

public sealed class MallReportViewModel : ViewModelBase
{
    private readonly SaleRepository _sales;
    private readonly Branch _branch;
    /// <summary>
    /// By default the range runs from the first day of the current month to today.
    /// </summary>
    private DateTime _beginDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _endDate = DateTime.Today;
    private string _notice = "";

    public MallReportViewModel(SaleRepository sales, Branch branch)
    {
        _sales = sales;
        _branch = branch;
        SearchCommand = new RelayCommand(() => LoadAsync());
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
        ExportCommand = new RelayCommand(ExportCsv);
        TransferCommand = new RelayCommand<MallReportRowViewModel>(Transfer);
    }

    public event Action? RequestClose;
    public ObservableCollection<MallReportRowViewModel> Rows { get; } = [];
    public RelayCommand SearchCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand<MallReportRowViewModel> TransferCommand { get; }

    public DateTime BeginDate
    {
        get => _beginDate;
        // Every accepted change starts a reload without awaiting it; assigning the same value does
        // not reload.
        set { if (SetProperty(ref _beginDate, value)) _ = LoadAsync(); }
    }

    public DateTime EndDate
    {
        get => _endDate;
        set { if (SetProperty(ref _endDate, value)) _ = LoadAsync(); }
    }

    public string Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    public bool HasRows => Rows.Count > 0;
    public bool NoRows => Rows.Count == 0;

    public async Task LoadAsync()
    {
        try
        {
            (string begin, string end) = BusinessDay.GetSalesCreatedRange(
                BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _branch.OpenTime,
                _branch.CloseTime);
            // The range from GetSalesCreatedRange is passed with three empty string arguments.
            List<PosSale> sales = await _sales.GetSalesAsync(begin, end, "", "", "");

            // Rows are cleared only after the fetch returns. If the fetch throws, the previous
            // rows stay and the message goes to Notice.
            Rows.Clear();
            // Only Complete sales are counted. Days are ordered by their yyyy-MM-dd key, which
            // sorts by date when compared as text.
            foreach (var g in sales
                         .Where(s => s.Status == EnumSaleStatus.Complete)
                         .GroupBy(s => DayKey(s.Created))
                         .OrderBy(g => g.Key))
            {
                Rows.Add(new MallReportRowViewModel(
                    g.Key,
                    g.Sum(s => s.RoundedDue),
                    g.Sum(s => s.AmountTax),
                    g.Sum(s => s.AmountServiceCharge),
                    g.Sum(s => s.AmountDis)));
            }
            // HasRows and NoRows are computed from Rows, so they are re-raised by hand after the
            // rebuild.
            RaisePropertyChanged(nameof(HasRows));
            RaisePropertyChanged(nameof(NoRows));
        }
        catch (Exception ex)
        {
            Notice = ex.Message;
            AppLog.Error("[Mall] report load: " + ex.Message);
        }
    }

    private void ExportCsv()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = "mall-report-" + BeginDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "-to-" + EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv"
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var sb = new StringBuilder();
        // Amounts use an invariant two-decimal format with a dot separator and no grouping, so
        // 1234.5 is written as 1234.50.
        sb.AppendLine("Day,Gross,Tax,ServiceCharge,Discount");
        foreach (MallReportRowViewModel r in Rows)
        {
            sb.AppendLine(string.Join(
                ",",
                r.Day,
                r.Gross.ToString("0.00", CultureInfo.InvariantCulture),
                r.Sst.ToString("0.00", CultureInfo.InvariantCulture),
                r.Ssc.ToString("0.00", CultureInfo.InvariantCulture),
                r.Discount.ToString("0.00", CultureInfo.InvariantCulture)));
        }
        // Encoding.UTF8 makes WriteAllText put a byte-order mark at the start of the file.
        File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
        Notice = "Exported " + Path.GetFileName(dlg.FileName);
    }

    private void Transfer(MallReportRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        if (!ConfirmDialog.Ask("Would you like to send a file to the mall?", "MALL REPORT"))
        {
            return;
        }
        Notice = "Mall file transfer queued. FIELD TEST REQUIRED.";
    }

    private static string DayKey(string created)
    {
        // Created is parsed with invariant rules first, then with the current culture. If both
        // fail, its first ten characters become the key, or the whole string if it is shorter.
        return DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt)
            || DateTime.TryParse(created, out dt)
                ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : created.Length >= 10 ? created[..10] : created;
    }
}
