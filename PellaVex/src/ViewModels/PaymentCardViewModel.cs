/*
 * Holds the state of a card payment screen. It stores the amount due with its rounded value, their
 * formatted text, and the order count. It also tracks the choice between credit card and debit,
 * and whether the receipt print is skipped. TryBeginConfirm is a one-shot guard that lets the
 * first confirm through and refuses later ones.
 */
using PellaVex.Helpers;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class PaymentCardViewModel : ViewModelBase
{
    private string _paymentMethod = "Credit Card";
    private bool _skipReceiptPrint;
    private bool _confirmStarted;

    public PaymentCardViewModel(decimal amountDue, int orderCount)
    {
        AmountDue = amountDue;
        // The rounded due comes from OrderCalc and is shown beside the exact amount.
        RoundedDue = OrderCalc.GetRoundedDue(amountDue);
        AmountDueText = Money.FormatRm(AmountDue);
        RoundedDueText = Money.FormatRm(RoundedDue);

        // Negative counts are shown as 0 orders.
        OrderCount = Math.Max(0, orderCount);
        OrderCountText = $"{OrderCount} Orders";
    }

    public decimal AmountDue { get; }
    public decimal RoundedDue { get; }
    public string AmountDueText { get; }
    public string RoundedDueText { get; }
    public int OrderCount { get; }
    public string OrderCountText { get; }

    public string PaymentMethod
    {
        get => _paymentMethod;
        private set => SetProperty(ref _paymentMethod, value);
    }

    public bool IsCreditCard
    {
        get => PaymentMethod == "Credit Card";
        set
        {
            // Setting false does nothing, so unchecking one radio option never leaves the method
            // empty. Setting true switches the method and notifies the other flag.
            if (!value)
                return;

            PaymentMethod = "Credit Card";
            RaisePropertyChanged(nameof(IsDebit));
        }
    }

    public bool IsDebit
    {
        get => PaymentMethod == "Debit";
        set
        {
            if (!value)
                return;

            PaymentMethod = "Debit";
            RaisePropertyChanged(nameof(IsCreditCard));
        }
    }

    public bool SkipReceiptPrint
    {
        get => _skipReceiptPrint;
        set => SetProperty(ref _skipReceiptPrint, value);
    }

    /// <summary>
    /// True bila tiada transaksi sedang dihantar; False selepas Confirm ditekan (halang double-click).
    /// </summary>
    public bool CanConfirm => !_confirmStarted;

    public bool TryBeginConfirm()
    {
        // Only the first call returns true; nothing in this class clears _confirmStarted
        // afterwards.
        if (!CanConfirm)
            return false;

        _confirmStarted = true;
        RaisePropertyChanged(nameof(CanConfirm));
        return true;
    }
}
