/*
 * Payment prompts for cash, card, e-pay, or mixed cash and card on an amount due, each returning
 * PaymentPayData.
 */
using PellaVex.Models;

namespace PellaVex.Services;

public interface IPaymentPrompt
{
    PaymentPayData PromptCash(decimal amountDue);
    PaymentPayData PromptCard(decimal amountDue, int orderCount = 1);
    PaymentPayData PromptEPay(decimal amountDue, string deliveries = "");
    PaymentPayData PromptCashCard(decimal amountDue);
}
