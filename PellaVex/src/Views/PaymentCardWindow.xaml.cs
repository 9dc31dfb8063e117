/*
 * Dialog that confirms a card-type payment from a PaymentCardViewModel and returns the resulting
 * PaymentPayData in Result.
 */
using System.Windows;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class PaymentCardWindow : Window
{
    public PaymentPayData? Result { get; private set; }

    public PaymentCardWindow(PaymentCardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // A false result from TryBeginConfirm leaves the dialog open with no Result.
        if (DataContext is not PaymentCardViewModel vm || !vm.TryBeginConfirm())
            return;

        // The tendered amount is the rounded amount due, so change and voucher are zero. The
        // transaction id and barcode are left empty.
        Result = new PaymentPayData
        {
            AmountDue = vm.AmountDue,
            AmountTendered = vm.RoundedDue,
            ChangeDue = 0m,
            AmountTenderedVoucher = 0m,
            PaymentMethod = vm.PaymentMethod,
            SkipReceiptPrint = vm.SkipReceiptPrint,
            TransationOrderId = "",
            Barcode = "",
            VoucherLabel = ""
        };
        DialogResult = true;
        Close();
    }
}
