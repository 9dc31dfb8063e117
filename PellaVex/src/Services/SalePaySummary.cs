/*
 * Totals a list of sales into the figures of a payment summary report: payment-method totals and
 * counts, a voucher breakdown by label, rows per tax rate, dine-in versus sold totals, discount
 * buckets and a list of non-complete sales. Build walks the sales once. A sale that is not
 * Complete goes only to the void list, and each Complete sale is passed to ApplySale and
 * ExtractTaxData, which add into the one PaySummaryPayment of the result. A split cash-and-card
 * sale counts as two payments wherever counts are kept. Every method only adds, so each report
 * needs a fresh result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class PaySummaryTaxRow
{
    public decimal SstP { get; set; }
    public decimal Sst { get; set; }
    public int Count { get; set; }
    public decimal Total { get; set; }
}

public sealed class PaySummaryECashRow
{
    public string Type { get; set; } = "";
    public int Count { get; set; }
    public decimal Amount { get; set; }
}

public sealed class PaySummaryVoidRow
{
    public int Id { get; set; }
    public decimal AmountDue { get; set; }
    public string Created { get; set; } = "";
}

public sealed class PaySummaryDiscountRow
{
    public string Desc { get; set; } = "";
    public int Count { get; set; }
    public decimal Amount { get; set; }
}

public sealed class PaySummaryPayment
{
    public decimal AmountDue { get; set; }
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    public decimal ECash { get; set; }
    public decimal Voucher { get; set; }
    public decimal VoucherVoucher { get; set; }
    public decimal VoucherEVoucher { get; set; }
    public decimal VoucherPoint { get; set; }
    public decimal VoucherWct { get; set; }
    public int CountVoucherVoucher { get; set; }
    public int CountVoucherEVoucher { get; set; }
    public int CountVoucherPoint { get; set; }
    public int CountVoucherWct { get; set; }
    public int Count { get; set; }
    public int CountCard { get; set; }
    public int CountCash { get; set; }
    public int CountECash { get; set; }
    public int CountVoucher { get; set; }
    public decimal RoundedCash { get; set; }
    public decimal RoundedCard { get; set; }
    public decimal RoundedECash { get; set; }
    public decimal RoundedAmountDue { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal ServiceCharge { get; set; }
    public int CountServiceCharge { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// Both lists start empty and are filled by ApplySale and ExtractTaxData, which merge rows by
    /// rate or by payment type.
    /// </summary>
    public List<PaySummaryTaxRow> TaxData { get; } = new();
    public List<PaySummaryECashRow> ECashDetails { get; } = new();
}

public sealed class PaySummaryService
{
    public int DineInCount { get; set; }
    public decimal DineInAmount { get; set; }
    public int SoldCount { get; set; }
    public decimal SoldAmount { get; set; }
}

public sealed class PaySummaryResult
{
    public PaySummaryPayment Payment { get; } = new();
    public List<PaySummaryVoidRow> Voids { get; } = new();
    /// <summary>
    /// The two rows exist from the start because Build writes to them by index: 0 is VOUCHER and 1
    /// is MEMBERSHIP.
    /// </summary>
    public List<PaySummaryDiscountRow> DiscountSummary { get; } = new(
        [
            new PaySummaryDiscountRow { Desc = "VOUCHER" },
            new PaySummaryDiscountRow { Desc = "MEMBERSHIP" }
        ]);
    public PaySummaryService ServiceSummary { get; } = new();
}

/// <summary>pos_sale_list.php สรุปการเงินรายการขาย (SYTANOR.php: summary_payment)</summary>
public static class SalePaySummary
{
    /// <summary>
    /// taxRate is used only for sales that have no TaxData string.
    /// </summary>
    public static PaySummaryResult Build(IEnumerable<PosSale> sales, decimal taxRate)
    {
        var result = new PaySummaryResult();

        foreach (var s in sales)
        {
            if (s.Status != EnumSaleStatus.Complete)
            {
                result.Voids.Add(new PaySummaryVoidRow { Id = s.Id, Created = s.Created, AmountDue = s.AmountDue });
                continue;
            }

            ApplySale(s, result.Payment);
            ExtractTaxData(s, taxRate, result.Payment.TaxData);

            // The service summary uses the rounded due, while ApplySale keeps both the raw and the
            // rounded totals.
            var due = s.RoundedDue;
            var paymentCount = s.Type == "CashCard" ? 2 : 1;
            // Any service charge marks the sale as dine-in; a CashCard sale adds 2 to whichever
            // count it falls in.
            if (s.AmountServiceCharge > 0m)
            {
                result.ServiceSummary.DineInCount += paymentCount;
                result.ServiceSummary.DineInAmount += due;
            }
            else
            {
                result.ServiceSummary.SoldCount += paymentCount;
                result.ServiceSummary.SoldAmount += due;
            }

            if (s.AmountDis > 0m)
            {
                // A discount of exactly 5 goes to the VOUCHER row and any other positive amount
                // goes to MEMBERSHIP, so 5.00 lands in row 0 and 7.50 in row 1.
                var idx = s.AmountDis == 5m ? 0 : 1;
                result.DiscountSummary[idx].Count++;
                result.DiscountSummary[idx].Amount += s.AmountDis;
            }
        }

        return result;
    }

    public static void ApplySale(PosSale sale, PaySummaryPayment payment)
    {
        var due = sale.AmountDue;
        var roundedDue = sale.RoundedDue;
        var vchr = sale.AmountVoucher;
        // The paid figures are what remains after the voucher; for example, due 20.03, rounded
        // 20.05 and voucher 5 give paid 15.03 and paidRounded 15.05.
        var paid = due - vchr;
        var paidRounded = roundedDue - vchr;

        // The voucher total and count grow for any voucher, but the label subtotals grow only for
        // the four labels matched below, so their sum can fall short of Voucher.
        if (vchr > 0m)
        {
            payment.Voucher += vchr;
            payment.CountVoucher++;
            if (sale.VoucherLabel == "Cash voucher")
            {
                payment.VoucherVoucher += vchr;
                payment.CountVoucherVoucher++;
            }
            else if (sale.VoucherLabel == "E-voucher")
            {
                payment.VoucherEVoucher += vchr;
                payment.CountVoucherEVoucher++;
            }
            else if (sale.VoucherLabel == "Point")
            {
                payment.VoucherPoint += vchr;
                payment.CountVoucherPoint++;
            }
            else if (sale.VoucherLabel == "WCT Voucher")
            {
                payment.VoucherWct += vchr;
                payment.CountVoucherWct++;
            }
        }

        if (sale.Type == "Cash")
        {
            payment.Cash += paid;
            payment.RoundedCash += paidRounded;
            payment.CountCash++;
        }
        else if (sale.Type == "Credit Card" || sale.Type == "Debit")
        {
            payment.Card += paid;
            payment.RoundedCard += paidRounded;
            payment.CountCard++;
        }
        else if (sale.Type == "CashCard" && !string.IsNullOrWhiteSpace(sale.Details))
        {
            // Details holds the cash and card tendered amounts as "cash,card", and a missing or
            // unparsable part counts as 0. Cash absorbs the gap between due and tendered: due 30
            // with 20 cash and 15 card gives changeAmt -5, so Cash gains 15 and Card gains 15,
            // while the rounded figures keep the tendered 20 and 15.
            var parts = sale.Details.Split(',');
            var cashTendered = parts.Length > 0 ? ParseDec(parts[0]) : 0m;
            var cardTendered = parts.Length > 1 ? ParseDec(parts[1]) : 0m;
            var changeAmt = (sale.AmountDue - (cashTendered + cardTendered));
            payment.Cash += cashTendered + changeAmt;
            payment.Card += cardTendered;
            payment.RoundedCash += cashTendered;
            payment.RoundedCard += cardTendered;
            payment.CountCash++;
            payment.CountCard++;
        }
        else
        {
            // Every other type is treated as e-cash, with a detail row keyed on the exact Type
            // string that adds the rounded paid amount.
            payment.ECash += paid;
            payment.RoundedECash += paidRounded;
            payment.CountECash++;
            var existing = payment.ECashDetails.Find(e => e.Type == sale.Type);
            if (existing != null)
            {
                existing.Count++;
                existing.Amount += paidRounded;
            }
            else
            {
                payment.ECashDetails.Add(new PaySummaryECashRow { Type = sale.Type, Count = 1, Amount = paidRounded });
            }
        }

        payment.AmountDue += due;
        payment.RoundedAmountDue += roundedDue;
        // Adding 2 for CashCard keeps Count in step with the branch above, which raises both
        // CountCash and CountCard.
        payment.Count += sale.Type == "CashCard" ? 2 : 1;
        payment.Subtotal += sale.AmountSubtotal;
        payment.Tax += sale.AmountTax;
        payment.ServiceCharge += sale.AmountServiceCharge;
        payment.Discount += sale.AmountDis;
        if (sale.AmountServiceCharge > 0m)
            payment.CountServiceCharge++;
    }

    public static void ExtractTaxData(PosSale sale, decimal fallbackRate, List<PaySummaryTaxRow> taxList)
    {
        // With no TaxData, the whole tax and subtotal go into a single row at the fallback rate.
        if (string.IsNullOrWhiteSpace(sale.TaxData))
        {
            AddTax(taxList, fallbackRate, sale.AmountTax, 1, sale.AmountSubtotal);
            return;
        }

        // TaxData reads as "rate,amount;rate,amount". Blank entries are skipped, and an unparsable
        // number becomes 0 through ParseDec.
        var items = new List<(decimal Rate, decimal Amount)>();
        decimal totalRate = 0m;
        foreach (var entry in sale.TaxData.Split(';'))
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            var parts = entry.Split(',');
            var rate = parts.Length > 0 ? ParseDec(parts[0]) : 0m;
            var amt = parts.Length > 1 ? ParseDec(parts[1]) : 0m;
            items.Add((rate, amt));
            totalRate += rate;
        }

        // The subtotal is split in proportion to the rates: rates 6 and 10 with subtotal 160 give
        // 60 and 100. Each entry adds a count of 1 to its own row, so a sale with two rates counts
        // once in each.
        foreach (var (rate, amt) in items)
        {
            decimal amountSplit = 0m;
            if (totalRate > 0m)
            {
                amountSplit = sale.AmountSubtotal * (rate / totalRate);
            }
            else if (items.Count == 1 && rate == 0m)
            {
                amountSplit = sale.AmountSubtotal;
            }
            AddTax(taxList, rate, amt, 1, amountSplit);
        }
    }

    private static void AddTax(List<PaySummaryTaxRow> taxList, decimal rate, decimal sst, int count, decimal total)
    {
        // Rows merge on decimal equality of the rate, so 6 and 6.00 share a row, and new rates are
        // appended in the order they first appear.
        var idx = taxList.FindIndex(t => t.SstP == rate);
        if (idx >= 0)
        {
            taxList[idx].Sst += sst;
            taxList[idx].Count += count;
            taxList[idx].Total += total;
        }
        else
        {
            taxList.Add(new PaySummaryTaxRow { SstP = rate, Sst = sst, Count = count, Total = total });
        }
    }

    /// <summary>
    /// Parsing uses NumberStyles.Any under the invariant culture, so surrounding whitespace, signs
    /// and thousands separators are accepted; any failure yields 0 instead of throwing.
    /// </summary>
    private static decimal ParseDec(string raw) =>
        decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
