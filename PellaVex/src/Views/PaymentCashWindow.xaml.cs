/*
 * Collects a cash tender through the PaymentCashViewModel set as DataContext and turns a confirmed
 * entry into a PaymentPayData with method "Cash" and no voucher part. Cancel sets DialogResult
 * false and never sets Result, so callers read Result only after a true dialog result.
 */
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Cash tender entry; Result is null when dismissed.</summary>
public partial class PaymentCashWindow : Window
{
    public PaymentCashWindow(PaymentCashViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    public PaymentPayData? Result { get; private set; }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PaymentCashViewModel vm || !vm.CanConfirm)
        {
            return;
        }

        // An amount the view model flags as excessive needs an explicit Yes; No leaves the window
        // open so the amount can be corrected.
        if (vm.IsExcessiveTendered)
        {
            var go = ConfirmDialog.Ask(
                $"You Key-in ( {vm.AmountTendered} ) RM. The amount is too much. Is that correct?",
                "Confirm amount", "Yes", "No", this);

            if (!go)
            {
                return;
            }
        }

        // When TryBeginConfirm returns false the window stays open and Result stays unset.
        if (!vm.TryBeginConfirm())
        {
            return;
        }

        Result = new PaymentPayData
        {
            AmountDue = vm.AmountDue,
            AmountTendered = vm.AmountTendered,
            ChangeDue = vm.ChangeDue,
            AmountTenderedVoucher = 0m,
            PaymentMethod = "Cash",
            TransationOrderId = "",
            Barcode = "",
            VoucherLabel = ""
        };

        DialogResult = true;
        Close();
    }
}
