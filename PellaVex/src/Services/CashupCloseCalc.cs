using System.Globalization;

using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// The till arithmetic of the cashup close.
/// </summary>
/// <remarks>
/// Every money figure here is reduced with <see cref="Money.Round2"/> before it is
/// returned.
/// </remarks>
public static class CashupCloseCalc
{
    /// <summary>
    /// What the cashier counted out of the drawer, by denomination.
    /// </summary>
    public static decimal DrawerTotal(
        int count5Cent, int count10Cent, int count20Cent, int count50Cent,
        int count1Rm, int count5Rm, int count10Rm, int count20Rm, int count50Rm, int count100Rm)
    {
        // Each count times its face value in decimal, so there is no binary float drift. Example:
        // 3 × 0.05 + 2 × 10 = 20.15.
        var total = count5Cent * 0.05m
            + count10Cent * 0.10m
            + count20Cent * 0.20m
            + count50Cent * 0.50m
            + count1Rm * 1m
            + count5Rm * 5m
            + count10Rm * 10m
            + count20Rm * 20m
            + count50Rm * 50m
            + count100Rm * 100m;
        return Money.Round2(total);
    }

    /// <summary>What the drawer says the cash sales should have made: drawer minus float.</summary>
    public static decimal NetCash(decimal drawerTotal, decimal openCash) => Money.Round2(drawerTotal - openCash);

    /// <summary>
    /// The difference between the drawer and the cash received: net cash plus expense
    /// minus <paramref name="receivedCash"/>. 0 when the drawer reconciles.
    /// </summary>
    public static decimal OverShort(decimal netCash, decimal expense, decimal receivedCash)
        => Money.Round2(netCash + expense - receivedCash);

    /// <summary>
    /// Whether there is anything to flag.
    /// </summary>
    public static bool CashDrawerMismatch(decimal overShort) => overShort != 0m;

    /// <summary>
    /// An amount with two decimals in invariant culture, rounded first.
    /// </summary>
    public static string FormatAmount2(decimal value) => Money.Round2(value).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The warning raised when <see cref="OverShort"/> is not zero, in the cashier's
    /// language ("ko", "cn", otherwise English), with the difference in it.
    /// </summary>
    public static string CashMismatchMessage(decimal overShort, string lang)
    {
        var figure = FormatAmount2(overShort);
        // Any language other than "ko" or "cn", null included, falls back to English.
        return lang switch
        {
            "ko" => $"판매 현금과 돈통 금액이 맞지 않습니다 ({figure}). 다시 한번 확인해보시겠습니까?",
            "cn" => $"销售现金与钱箱金额不符 ({figure})。你想再检查一次吗？",
            _ => $"Cash sales and the cash drawer do not match ({figure}). Would you like to check again?",
        };
    }

    /// <summary>
    /// Whether the cashier has counted anything at all on the drawer.
    /// </summary>
    public static bool HasAnyCashCount(
        int count5Cent, int count10Cent, int count20Cent, int count50Cent,
        int count1Rm, int count5Rm, int count10Rm, int count20Rm, int count50Rm, int count100Rm)
        => count5Cent + count10Cent + count20Cent + count50Cent
            + count1Rm + count5Rm + count10Rm + count20Rm + count50Rm + count100Rm > 0;

    /// <summary>
    /// The key a payment type is counted under in <see cref="CountNonCash"/>: debit
    /// payments count under "Credit Card", every other type under its own name.
    /// </summary>
    public static string PaymentKey(string type) => type == "Debit"
        ? "Credit Card"
        : type;

    /// <summary>
    /// How many non-cash sales with status 0 fall under each payment key.
    /// </summary>
    public static Dictionary<string, int> CountNonCash(IEnumerable<PosSale> sales)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var sale in sales)
        {
            // Only sales with status 0 are counted; cash sales are skipped.
            if (sale.Status != EnumSaleStatus.Complete || sale.Type == "Cash")
            {
                continue;
            }
            var key = PaymentKey(sale.Type);
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        return counts;
    }
}
