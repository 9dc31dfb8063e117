/*
 * Holds the rows of the local-versus-remote sale check report and the rules that decide which
 * actions the sale list offers for each sale. The id and amount text properties turn zero into
 * "-", so an empty side of a row prints as a dash. The rule checks combine sale status, payment
 * type, service type, reference name and the sale's created time against a fixed cutoff day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>ใบรอง rollback report (pos_sale_report.php) — ตรง 1:1</summary>
public sealed class SaleVerifyRow
{
    public int LocalId { get; set; }
    public int LocalSaleId { get; set; }
    public decimal LocalAmount { get; set; }
    public decimal LocalVoucher { get; set; }
    public int RemoteSaleId { get; set; }
    public decimal RemoteAmount { get; set; }
    public decimal RemoteVoucher { get; set; }

    /// <summary>
    /// The local amount shows when either local id is set, so a row with a local sale but a local
    /// id of zero still prints its amount.
    /// </summary>
    public string LocalAmountText => LocalId != 0 || LocalSaleId != 0
        ? Helpers.Money.FormatRm(LocalAmount)
        : "-";

    public string RemoteAmountText => RemoteSaleId != 0
        ? Helpers.Money.FormatRm(RemoteAmount)
        : "-";

    public string VoucherText => Helpers.Money.FormatRm(LocalVoucher) + " / " + Helpers.Money.FormatRm(RemoteVoucher);
    public string LocalIdText => LocalId != 0 ? LocalId.ToString(CultureInfo.InvariantCulture) : "-";
    public string LocalSaleText => LocalSaleId != 0 ? LocalSaleId.ToString(CultureInfo.InvariantCulture) : "-";
    public string RemoteSaleText => RemoteSaleId != 0 ? RemoteSaleId.ToString(CultureInfo.InvariantCulture) : "-";
    public string StatusType { get; set; } = "";
    public string Remark { get; set; } = "";
}

/// <summary>pos_sale_list_internal.php — การเช็ค / flags</summary>
public static class SaleListRules
{
    public const string BackupDay = "2022-12-31";

    public static bool IsExpiredLog(string saleTime)
    {
        // Parsing tries the invariant culture first, then the current culture; text that neither
        // can parse counts as not expired, so the sale keeps its actions.
        if (!DateTime.TryParse(saleTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) &&
            !DateTime.TryParse(saleTime, out dt))
            return false;
        var backup = DateTime.ParseExact(BackupDay, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return dt <= backup;
    }

    public static bool IsTakeout(string refName) =>
        (refName ?? "").Contains("takeout", StringComparison.OrdinalIgnoreCase);

    public static bool CanReprint(PosSale sale) => sale.Status == EnumSaleStatus.Complete && !IsExpiredLog(sale.Created);

    /// <summary>
    /// Rollback also needs service type R and no "takeout" anywhere in the reference name, in any
    /// letter case.
    /// </summary>
    public static bool CanRollback(PosSale sale) =>
        sale.Status == EnumSaleStatus.Complete && !IsTakeout(sale.RefName) && sale.ServiceType == "R" && !IsExpiredLog(sale.Created);

    public static bool CanVoid(PosSale sale) => sale.Status == EnumSaleStatus.Complete;

    public static bool CanSync(PosSale sale) => sale.Status == EnumSaleStatus.Complete && sale.Synced == 0;

    public static bool NeedsVoidPassword(IEnumerable<PosSale> allSales, int branchSn)
    {
        // Branch 38 never needs the void password; elsewhere a single cash sale anywhere in the
        // list is enough to require it.
        if (branchSn == 38) return false;
        return allSales.Any(s => s.Type == "Cash");
    }

    public static bool NeedsRollbackPassword(PosSale sale) => sale.Type == "Cash";

    /// <summary>
    /// The password is the month and day of now followed by 00, so month 3, day 7 gives 030700.
    /// </summary>
    public static string VoidPassword(DateTime? now = null)
    {
        var d = now ?? DateTime.Now;
        return d.ToString("MMdd", CultureInfo.InvariantCulture) + "00";
    }

    /// <summary>
    /// Complete and any other status give an empty string, so only suspended and cancelled sales
    /// show a status word.
    /// </summary>
    public static string StatusText(int status) => status switch
    {
        EnumSaleStatus.Suspend => "Suspend",
        EnumSaleStatus.Cancel => "Cancel",
        _ => ""
    };
}
