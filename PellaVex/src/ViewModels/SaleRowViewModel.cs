/*
 * Presents one POS sale as a list row, turning its fields into display text and its status into
 * flags through SaleListRules. The wrapped sale may change in place, and Refresh re-raises the
 * properties that depend on its changing fields. Checked is meant for bulk actions and can only be
 * set on completed sales.
 */
using System;
using System.Globalization;
using System.Linq;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class SaleRowViewModel : ViewModelBase
{
    private bool _checked;
    private bool _expanded;

    public SaleRowViewModel(PosSale sale)
    {
        Sale = sale;
    }

    public PosSale Sale { get; }

    public int Id => Sale.Id;
    public string RefName => Sale.RefName;
    public string CreatedText => FormatCreated(Sale.Created);
    public string SaleIdText => "#" + Sale.SaleId.ToString(CultureInfo.InvariantCulture);
    public string Type => Sale.Type;
    public string AmountText => Money.FormatRm(Sale.RoundedDue);
    /// <summary>
    /// Empty when there is no positive discount. Otherwise the amount is shown negated, in
    /// parentheses, with two decimals.
    /// </summary>
    public string DiscountHint => Sale.AmountDis > 0 ? $"(-{Money.Round2(Sale.AmountDis):0.00})" : "";
    public int Pax => Sale.PartySize;
    public string VoucherText => Money.FormatRm(Sale.AmountVoucher);
    public string SyncText => Sale.Synced == 1 ? "SYNC" : "LOCAL";
    public string StatusText => SaleListRules.StatusText(Sale.Status);
    public bool IsComplete => Sale.Status == EnumSaleStatus.Complete;
    public bool CanReprint => SaleListRules.CanReprint(Sale);
    public bool CanRollback => SaleListRules.CanRollback(Sale);
    public bool CanSync => SaleListRules.CanSync(Sale);

    public string ItemsText =>
        string.Join("\n", Sale.Items.Select(i => $"{i.Name}  x{i.Count}"));

    /// <summary>
    /// Attempts to check a sale that is not complete are ignored.
    /// </summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            if (!IsComplete)
                return;
            SetProperty(ref _checked, value);
        }
    }

    public bool Expanded
    {
        get => _expanded;
        set => SetProperty(ref _expanded, value);
    }

    /// <summary>
    /// Notifies only the sync, status, action-flag and sale-id properties. Bindings to amounts,
    /// items or names are not refreshed.
    /// </summary>
    public void Refresh()
    {
        RaisePropertyChanged(nameof(SyncText));
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(IsComplete));
        RaisePropertyChanged(nameof(CanReprint));
        RaisePropertyChanged(nameof(CanRollback));
        RaisePropertyChanged(nameof(CanSync));
        RaisePropertyChanged(nameof(SaleIdText));
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture, and formats the result as day,
    /// short month and 12-hour time. Text that neither parse accepts is shown unchanged.
    /// </summary>
    private static string FormatCreated(string created)
    {
        if (DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            || DateTime.TryParse(created, out dt))
            return dt.ToString("dd MMM, h:mm tt", CultureInfo.InvariantCulture);
        return created;
    }
}
