/*
 * Collects a non-cash tender through a PaymentEPayViewModel and reports it as PaymentPayData whose
 * method is the view model's SelectedMethod; cancelling never sets Result.
 */
using System.Windows;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Card / eWallet tender entry; Result is null when dismissed.</summary>
public partial class PaymentEPayWindow : Window
{
    public PaymentEPayWindow(PaymentEPayViewModel viewModel)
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
        // A missing view model or a false TryBeginConfirm leaves the window open with no Result.
        if (DataContext is not PaymentEPayViewModel vm || !vm.TryBeginConfirm())
        {
            return;
        }

        // The tendered amount is RoundedDue, not AmountDue, and change is fixed at zero.
        Result = new PaymentPayData
        {
            AmountDue = vm.AmountDue,
            AmountTendered = vm.RoundedDue,
            ChangeDue = 0m,
            AmountTenderedVoucher = 0m,
            PaymentMethod = vm.SelectedMethod,
            TransationOrderId = "",
            Barcode = "",
            VoucherLabel = ""
        };

        DialogResult = true;
        Close();
    }
}
