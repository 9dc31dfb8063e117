/*
 * Lets the cashier find a customer by keyword and pay the amount due from that customer's prepaid
 * balance. Typing refilters the list through MemberSearch and may preselect a top match; each
 * selection change updates Customer, the balance label and whether Pay is enabled. Pay sets Result
 * and closes with DialogResult true; Close sets false and leaves Result null.
 */
using System.Windows;
using System.Windows.Controls;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Views;

/// <summary>Prepaid account pick; Result is null when dismissed.</summary>
public partial class PaymentPrepaidWindow : Window
{
    private readonly IReadOnlyList<PosCustomer> _customers;
    private readonly decimal _amountDue;

    public PaymentPrepaidWindow(IReadOnlyList<PosCustomer> customers, decimal amountDue)
    {
        InitializeComponent();
        _customers = customers;
        _amountDue = amountDue;
        DueText.Text = $"Amount due  {Money.FormatRm(amountDue)}";
    }

    public PaymentPayData? Result { get; private set; }

    public PosCustomer? Customer { get; private set; }

    private void OnKeyword(object sender, TextChangedEventArgs e)
    {
        var matches = MemberSearch.Filter(_customers, KeywordBox.Text);
        MatchBox.ItemsSource = matches;

        // Only a non-null match from AutoSelect is selected; otherwise the filtered list is shown
        // with nothing forced.
        if (MemberSearch.AutoSelect(matches, KeywordBox.Text) is { } topMatch)
        {
            MatchBox.SelectedItem = topMatch;
        }
    }

    private void OnPick(object sender, SelectionChangedEventArgs e)
    {
        Customer = MatchBox.SelectedItem as PosCustomer;
        if (Customer == null)
        {
            PayButton.IsEnabled = false;
            BalanceText.Text = "";
            return;
        }

        BalanceText.Text =
            $"Balance RM {Customer.Prepaid.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
        // Pay is enabled only when the balance covers the whole due: a balance of 20.00 against
        // 20.00 due enables it, 19.99 does not.
        PayButton.IsEnabled = (decimal)Customer.Prepaid >= _amountDue;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnPay(object sender, RoutedEventArgs e)
    {
        // The balance check is repeated here instead of relying on the button state.
        if (Customer == null || (decimal)Customer.Prepaid < _amountDue)
        {
            return;
        }

        // The whole due is taken from the balance, so tendered equals due and change is zero;
        // Barcode identifies the charged customer.
        Result = new PaymentPayData
        {
            AmountDue = _amountDue,
            AmountTendered = _amountDue,
            ChangeDue = 0m,
            PaymentMethod = "Prepaid",
            Barcode = Customer.Barcode
        };

        DialogResult = true;
        Close();
    }
}
