/*
 * WPF implementation of IPaymentPrompt: each method opens one payment window over a fresh view
 * model for the amount due, owned by the main window when there is one, and returns that window's
 * Result when DialogChrome.Show reports true, or null on cancel.
 */
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public sealed class WpfPaymentPrompt : IPaymentPrompt
{
    public PaymentPayData? PromptCash(decimal amountDue)
    {
        var window = new PaymentCashWindow(new PaymentCashViewModel(amountDue))
        {
            Owner = Application.Current?.MainWindow
        };
        return DialogChrome.Show(window) == true ? window.Result : null;
    }

    public PaymentPayData? PromptCard(decimal amountDue, int orderCount = 1)
    {
        var window = new PaymentCardWindow(new PaymentCardViewModel(amountDue, orderCount))
        {
            Owner = Application.Current?.MainWindow
        };
        return DialogChrome.Show(window) == true ? window.Result : null;
    }

    /// <summary>
    /// deliveries is passed unchanged to PaymentEPayViewModel; an empty string is the default.
    /// </summary>
    public PaymentPayData? PromptEPay(decimal amountDue, string deliveries = "")
    {
        var window = new PaymentEPayWindow(new PaymentEPayViewModel(amountDue, deliveries))
        {
            Owner = Application.Current?.MainWindow
        };
        return DialogChrome.Show(window) == true ? window.Result : null;
    }

    public PaymentPayData? PromptCashCard(decimal amountDue)
    {
        var window = new PaymentCashCardWindow(new PaymentCashCardViewModel(amountDue))
        {
            Owner = Application.Current?.MainWindow
        };
        return DialogChrome.Show(window) == true ? window.Result : null;
    }
}
