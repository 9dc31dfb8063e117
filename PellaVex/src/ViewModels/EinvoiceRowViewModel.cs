/*
 * Wraps one PosSale as a display row: the constructor computes every text and flag once from the
 * sale and the branch number, so later edits to the sale do not show until a new row is built.
 * ResolveStatus picks the status string, which then drives CanIssue, CanCheck and the
 * IsAccepted/IsRejected flags. The Checked setter accepts changes only while CanCheck is true.
 */
using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>
/// One e-invoice sale row: Status from EinvoiceFailReason/EinvoiceUuid and
/// whether the row can still be issued or checked.
/// </summary>
public sealed class EinvoiceRowViewModel : ViewModelBase
{
    private bool _checked;

    public EinvoiceRowViewModel(PosSale sale, int branchSn)
    {
        Sale = sale;
        InvoiceNumber = FormatInvoiceNumber(branchSn, sale.Sequence);
        Status = ResolveStatus(sale);
        CreatedText = FormatCreated(sale.Created);
        SalesIdText = sale.Id.ToString(CultureInfo.InvariantCulture);
        RefName = string.IsNullOrWhiteSpace(sale.RefName) ? "-" : sale.RefName;
        SubmittedHoursText = FormatSubmittedHours(sale.EinvoiceSubmittedAt);
        HasQr = !string.IsNullOrWhiteSpace(sale.EinvoiceQr);
        // Only a row with no status can be issued, so a rejected row stays checkable but cannot be
        // issued again.
        CanIssue = Status.Length == 0;
        CanCheck = Status != "accepted";
    }

    public PosSale Sale { get; }
    public string InvoiceNumber { get; }

    /// <summary>Empty, "rejected", or "accepted".</summary>
    public string Status { get; }

    public string CreatedText { get; }
    public string SalesIdText { get; }
    public string RefName { get; }
    public string SubmittedHoursText { get; }
    public bool HasQr { get; }

    public bool CanIssue { get; }

    public bool CanCheck { get; }
    public bool IsAccepted => Status == "accepted";
    public bool IsRejected => Status == "rejected";
    public string QrLabel => HasQr ? "QR" : "↻";

    public bool Checked
    {
        get => _checked;
        set
        {
            // Accepted rows silently ignore the set, so a select-all binding leaves them unchecked
            // and raises no change for them.
            if (CanCheck) SetProperty(ref _checked, value);
        }
    }

    /// <summary>
    /// Example: branch 3 and sequence 42 give "I3-0000000000000042". PadLeft only adds zeros and
    /// never cuts, so a longer sequence keeps all its digits.
    /// </summary>
    public static string FormatInvoiceNumber(int branchSn, int sequence)
        => "I" + branchSn.ToString(CultureInfo.InvariantCulture) + "-" +
           sequence.ToString(CultureInfo.InvariantCulture).PadLeft(16, '0');

    public static string ResolveStatus(PosSale sale)
    {
        // A fail reason wins over everything else, so a sale with both a fail reason and a UUID
        // reports "rejected".
        if (!string.IsNullOrWhiteSpace(sale.EinvoiceFailReason)) return "rejected";
        if (sale.EinvoiceSubmitted || !string.IsNullOrWhiteSpace(sale.EinvoiceUuid)) return "accepted";
        return "";
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture; if both fail, the raw text is
    /// shown unchanged.
    /// </summary>
    private static string FormatCreated(string created)
        => DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ||
           DateTime.TryParse(created, out value)
                ? value.ToString("M/d/yy, h:mm tt", CultureInfo.InvariantCulture)
                : created;

    private static string FormatSubmittedHours(string? submittedAt)
    {
        // A missing or unparseable timestamp yields an empty string, not "0 h".
        if (string.IsNullOrWhiteSpace(submittedAt)) return "";
        if (!(DateTime.TryParse(submittedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ||
              DateTime.TryParse(submittedAt, out value)))
            return "";
        // Hours are floored, so a submission 2 h 59 min ago shows "2 h"; a timestamp later than
        // now gives a negative count.
        var hours = (int)Math.Floor((DateTime.Now - value).TotalHours);
        return hours.ToString(CultureInfo.InvariantCulture) + " h";
    }
}
