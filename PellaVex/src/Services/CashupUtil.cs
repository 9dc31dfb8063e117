using System.Globalization;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Adds a payment to the day's cash-up, split by method as the sales summary splits a sale: cash,
/// card ("Credit Card", "Debit"), cash and card ("CashCard"), and e-cash for every other method;
/// a voucher is counted apart.
/// </summary>
public static class CashupUtil
{
    public static CashupApplyResult Apply(PosCashup cashup, string method, PaymentPayData payData)
    {
        var voucher = payData.AmountTenderedVoucher;
        var paid = payData.AmountDue - voucher;
        var details = "";
        if (voucher > 0m)
        {
            cashup.AmountVoucher += voucher;
            cashup.CountVoucher++;
        }

        switch (method)
        {
            case "Cash":
                cashup.AmountCash += paid;
                cashup.CountCash++;
                break;
            case "Credit Card":
            case "Debit":
                cashup.AmountCard += paid;
                cashup.CountCard++;
                break;
            case "CashCard":
                // The card part is taken as tendered; the cash part is what is left of the bill.
                cashup.AmountCard += payData.AmountTenderedCard;
                cashup.AmountCash += paid - payData.AmountTenderedCard;
                cashup.CountCard++;
                cashup.CountCash++;
                details = string.Create(CultureInfo.InvariantCulture, $"{payData.AmountTenderedCash:0.##},{payData.AmountTenderedCard:0.##}");
                break;
            default:
                cashup.AmountECash += paid;
                cashup.CountECash++;
                break;
        }

        cashup.AmountTotal += paid + voucher;
        cashup.CountTotal++;
        return new CashupApplyResult
        {
            AmountTendered = payData.AmountTendered,
            ChangeDue = payData.ChangeDue,
            AmountVoucher = voucher,
            Details = details,
        };
    }
}
