/*
 * Dialog for paying partly in cash and partly by card, backed by a PaymentCashCardViewModel. A
 * button keypad edits the model's CashText. OK builds a PaymentPayData from the model's cash, card
 * and voucher amounts only when CanConfirm is true.
 */
using System.Windows;
using System.Windows.Controls;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class PaymentCashCardWindow : Window
{
    public PaymentPayData? Result { get; private set; }

    public PaymentCashCardWindow(PaymentCashCardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnClearPad(object sender, RoutedEventArgs e)
    {
        if (DataContext is PaymentCashCardViewModel vm)
            vm.CashText = "";
    }

    /// <summary>
    /// The key text comes from the button's Content. A second decimal point is ignored.
    /// </summary>
    private void OnPad(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PaymentCashCardViewModel vm || sender is not Button btn)
            return;

        var key = btn.Content?.ToString() ?? "";
        var raw = vm.CashText ?? "";
        if (key == "." && raw.Contains('.', StringComparison.Ordinal))
            return;

        // An empty or "0" value is replaced rather than appended to. "." gives "0." and "00" gives
        // "0", so "0" then "5" yields "5". Otherwise keys append, so "12" then "3" yields "123".
        if (string.IsNullOrEmpty(raw) || raw == "0")
            vm.CashText = key == "." ? "0." : key == "00" ? "0" : key;
        else
            vm.CashText = raw + key;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PaymentCashCardViewModel vm || !vm.CanConfirm)
            return;

        // The method is always "CashCard". VoucherLabel is set to "Voucher" only when a positive
        // voucher amount is present.
        Result = new PaymentPayData
        {
            AmountDue = vm.AmountDue,
            AmountTendered = vm.RoundedDue,
            ChangeDue = 0m,
            AmountTenderedCash = vm.CashAmount,
            AmountTenderedCard = vm.CardAmount,
            AmountTenderedVoucher = vm.VoucherAmount,
            PaymentMethod = "CashCard",
            TransationOrderId = "",
            Barcode = "",
            VoucherLabel = vm.VoucherAmount > 0m ? "Voucher" : ""
        };
        DialogResult = true;
        Close();
    }
}
