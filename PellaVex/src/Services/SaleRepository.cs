using System.Globalization;
using Microsoft.Data.Sqlite;
using PellaVex.Helpers;
using PellaVex.Models;
using static PellaVex.Services.LocalPosRepository;

namespace PellaVex.Services;

/// <summary>
/// tb_sales and tb_cashup: the paid sales and the day's cash-up, kept locally first so a sale is
/// never lost to a failed upload.
/// </summary>
public sealed class SaleRepository
{
    /// <summary>
    /// Every query runs through this service's callbacks, which serialize access to the one shared
    /// connection.
    /// </summary>
    private readonly DatabaseService _db;

    public SaleRepository(DatabaseService db)
    {
        _db = db;
        CashupResend = CashupResendStore.ForDatabase(db.DatabasePath);
    }

    /// <summary>
    /// The days whose cash-up was saved here but not yet pushed; the file sits beside the database
    /// so a different database never inherits another one's debts.
    /// </summary>
    public CashupResendStore CashupResend { get; }

    /// <summary>Inserts the sale and writes the new rowid back into sale.Id.</summary>
    public async Task<int> AddSaleAsync(PosSale sale, CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, """
                INSERT INTO tb_sales(sale_id, orderId, dailyId, refName, items, type, serviceType, amountDue, roundedDue, amountDis, amountTendered, amountSubtotal, amountTax, amountServiceCharge, amountVoucher, changeDue, created, extraCharge, status, synced, sellerPersonId, disBarcode, discountData, details, taxData, zeroRated, transactionId, sequence, einvoiceRequested, einvoiceNumber, einvoiceUuid, einvoiceQr, einvoiceSubmitted, einvoiceSubmittedAt, einvoiceFailReason, voucherLabel, party_size, receiptBannerText, signReceipt, seniorInfo)
                VALUES(@sale_id,@orderId,@dailyId,@refName,@items,@type,@serviceType,@amountDue,@roundedDue,@amountDis,@amountTendered,@amountSubtotal,@amountTax,@amountServiceCharge,@amountVoucher,@changeDue,@created,@extraCharge,@status,@synced,@sellerPersonId,@disBarcode,@discountData,@details,@taxData,@zeroRated,@transactionId,@sequence,@einvoiceRequested,@einvoiceNumber,@einvoiceUuid,@einvoiceQr,@einvoiceSubmitted,@einvoiceSubmittedAt,@einvoiceFailReason,@voucherLabel,@party_size,@receiptBannerText,@signReceipt,@seniorInfo)
                """);
            BindSale(cmd, sale);
            cmd.ExecuteNonQuery();

            // Same connection, straight after the INSERT, so the rowid is this sale's.
            using var idCmd = Command(conn, null, "SELECT last_insert_rowid()");
            sale.Id = Convert.ToInt32(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            return sale.Id;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sales created from begin to end, both included, since end is the last second of the close
    /// hour. An empty filter matches every row; the newest sale comes first.
    /// </summary>
    public async Task<List<PosSale>> GetSalesAsync(
        string begin,
        string end,
        string type = "",
        string serviceType = "",
        string dailyId = "",
        CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, "");
            var sql = "SELECT * FROM tb_sales WHERE created >= @begin AND created <= @end";
            cmd.Parameters.AddWithValue("@begin", begin);
            cmd.Parameters.AddWithValue("@end", end);
            if (!string.IsNullOrEmpty(type))
            {
                sql += " AND type = @type";
                cmd.Parameters.AddWithValue("@type", type);
            }
            if (!string.IsNullOrEmpty(serviceType))
            {
                sql += " AND serviceType = @serviceType";
                cmd.Parameters.AddWithValue("@serviceType", serviceType);
            }
            if (!string.IsNullOrEmpty(dailyId))
            {
                // The text is compared against an INTEGER column, so SQLite reads "12" as 12.
                sql += " AND dailyId = @dailyId";
                cmd.Parameters.AddWithValue("@dailyId", dailyId);
            }
            cmd.CommandText = sql + " ORDER BY id DESC";
            return ReadSales(cmd);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sales never confirmed by the server, oldest first, optionally limited to a created range
    /// with both ends included. Voided sales are included: the server still has to learn of them.
    /// </summary>
    public async Task<List<PosSale>> GetSalesUnSyncedAsync(
        string? begin = null,
        string? end = null,
        CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, "");
            var sql = "SELECT * FROM tb_sales WHERE IFNULL(synced,0) = 0";
            if (begin != null)
            {
                sql += " AND created >= @begin";
                cmd.Parameters.AddWithValue("@begin", begin);
            }
            if (end != null)
            {
                sql += " AND created <= @end";
                cmd.Parameters.AddWithValue("@end", end);
            }
            cmd.CommandText = sql + " ORDER BY id";
            return ReadSales(cmd);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The highest receipt sequence stored, 0 with no sales, to seed the next number.</summary>
    public async Task<int> GetLastSequenceSaleAsync(CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, "SELECT IFNULL(MAX(sequence),0) FROM tb_sales");
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The last sale inserted, whatever its status, or null with no sales.</summary>
    public async Task<PosSale?> GetLatestSaleAsync(CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, "SELECT * FROM tb_sales ORDER BY id DESC LIMIT 1");
            return ReadSales(cmd).FirstOrDefault();
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task UpdateSaleSyncAsync(int id, CancellationToken cancellationToken = default)
        => ExecuteSaleUpdateAsync("UPDATE tb_sales SET synced = 1 WHERE id = @id", id, null, cancellationToken);

    public Task UpdateSaleSaleIdAsync(int id, int saleId, CancellationToken cancellationToken = default)
        => ExecuteSaleUpdateAsync("UPDATE tb_sales SET sale_id = @value WHERE id = @id", id, saleId, cancellationToken);

    /// <summary>Both the server id and the synced flag in one statement, so neither is left half-set.</summary>
    public Task UpdateSaleSyncedAndSaleIdAsync(int id, int saleId, CancellationToken cancellationToken = default)
        => ExecuteSaleUpdateAsync("UPDATE tb_sales SET sale_id = @value, synced = 1 WHERE id = @id", id, saleId, cancellationToken);

    /// <summary>Status values follow EnumSaleStatus: 0 complete, 1 suspend, 2 cancel.</summary>
    public Task UpdateSaleStatusAsync(int id, int status, CancellationToken cancellationToken = default)
        => ExecuteSaleUpdateAsync("UPDATE tb_sales SET status = @value WHERE id = @id", id, status, cancellationToken);

    public async Task DeleteAllSalesAsync(CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, "DELETE FROM tb_sales");
            cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>DELETE tb_sales created in [begin, end), like DeleteOrdersRangeAsync; returns rows deleted.</summary>
    public async Task<int> DeleteSalesRangeAsync(string begin, string end, CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, "DELETE FROM tb_sales WHERE created >= @begin AND created < @end");
            cmd.Parameters.AddWithValue("@begin", begin);
            cmd.Parameters.AddWithValue("@end", end);
            return cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The day's cash-up, the newest row when several share the day, or null.</summary>
    public async Task<PosCashup?> GetCashupAsync(string day, CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn => ReadCashup(conn, null, day), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The day's cash-up, inserted first when missing, so callers can go straight on to
    /// UpdateCashupAsync. The read and the insert share one transaction so two callers cannot both
    /// insert the day.
    /// </summary>
    public async Task<PosCashup> GetOrCreateCashupAsync(string day, CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            var existing = ReadCashup(conn, tx, day);
            if (existing != null)
                return existing;
            var cashup = PosCashup.Create(day);
            InsertCashup(conn, tx, cashup);
            return cashup;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Inserts the cash-up and writes the new rowid back into cashup.Id.</summary>
    public async Task<int> AddCashupAsync(PosCashup cashup, CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn => InsertCashup(conn, null, cashup), cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateCashupAsync(PosCashup cashup, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, """
                UPDATE tb_cashup SET cashup_id = @cashup_id, day = @day, open_date = @open_date, close_date = @close_date, open_amount_cash = @open_amount_cash, open_5cent = @open_5cent, open_10cent = @open_10cent, open_20cent = @open_20cent, open_50cent = @open_50cent, open_1rm = @open_1rm, open_5rm = @open_5rm, open_10rm = @open_10rm, open_20rm = @open_20rm, open_50rm = @open_50rm, open_100rm = @open_100rm, transfer_amount_cash = @transfer_amount_cash, amount_cash = @amount_cash, amount_card = @amount_card, amount_voucher = @amount_voucher, amount_total = @amount_total, count_cash = @count_cash, count_card = @count_card, count_voucher = @count_voucher, count_total = @count_total, count_transfer = @count_transfer, closed_amount_cash = @closed_amount_cash, closed_amount_card = @closed_amount_card, closed_amount_total = @closed_amount_total, closed_amount_due = @closed_amount_due WHERE id = @id
                """);
            BindCashup(cmd, cashup);
            cmd.Parameters.AddWithValue("@id", cashup.Id);
            cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task ExecuteSaleUpdateAsync(string sql, int id, int? value, CancellationToken cancellationToken)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, sql);
            cmd.Parameters.AddWithValue("@id", id);
            if (value.HasValue)
                cmd.Parameters.AddWithValue("@value", value.Value);
            cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    private static List<PosSale> ReadSales(SqliteCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        var list = new List<PosSale>();
        while (reader.Read())
            list.Add(MapSale(reader));
        return list;
    }

    private static PosCashup? ReadCashup(SqliteConnection conn, SqliteTransaction? tx, string day)
    {
        using var cmd = Command(conn, tx, "SELECT * FROM tb_cashup WHERE day = @day ORDER BY id DESC LIMIT 1");
        cmd.Parameters.AddWithValue("@day", day);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MapCashup(reader) : null;
    }

    private static int InsertCashup(SqliteConnection conn, SqliteTransaction? tx, PosCashup cashup)
    {
        using (var cmd = Command(conn, tx, """
            INSERT INTO tb_cashup(cashup_id, day, open_date, close_date, open_amount_cash, open_5cent, open_10cent, open_20cent, open_50cent, open_1rm, open_5rm, open_10rm, open_20rm, open_50rm, open_100rm, transfer_amount_cash, amount_cash, amount_card, amount_voucher, amount_total, count_cash, count_card, count_voucher, count_total, count_transfer, closed_amount_cash, closed_amount_card, closed_amount_total, closed_amount_due)
            VALUES(@cashup_id,@day,@open_date,@close_date,@open_amount_cash,@open_5cent,@open_10cent,@open_20cent,@open_50cent,@open_1rm,@open_5rm,@open_10rm,@open_20rm,@open_50rm,@open_100rm,@transfer_amount_cash,@amount_cash,@amount_card,@amount_voucher,@amount_total,@count_cash,@count_card,@count_voucher,@count_total,@count_transfer,@closed_amount_cash,@closed_amount_card,@closed_amount_total,@closed_amount_due)
            """))
        {
            BindCashup(cmd, cashup);
            cmd.ExecuteNonQuery();
        }

        using var idCmd = Command(conn, tx, "SELECT last_insert_rowid()");
        cashup.Id = Convert.ToInt32(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        return cashup.Id;
    }

    /// <summary>
    /// Binds every column of the INSERT. Money goes in as text rounded to two places, which
    /// ReadDec parses back.
    /// </summary>
    private static void BindSale(SqliteCommand cmd, PosSale sale)
    {
        cmd.Parameters.AddWithValue("@sale_id", sale.SaleId);
        cmd.Parameters.AddWithValue("@orderId", sale.OrderId);
        cmd.Parameters.AddWithValue("@dailyId", sale.DailyId);
        cmd.Parameters.AddWithValue("@refName", sale.RefName ?? "");
        cmd.Parameters.AddWithValue("@items", OrderJson.SerializeItems(sale.Items));
        cmd.Parameters.AddWithValue("@type", sale.Type ?? "");
        cmd.Parameters.AddWithValue("@serviceType", sale.ServiceType ?? "");
        cmd.Parameters.AddWithValue("@amountDue", Text(sale.AmountDue));
        cmd.Parameters.AddWithValue("@roundedDue", Text(sale.RoundedDue));
        cmd.Parameters.AddWithValue("@amountDis", Text(sale.AmountDis));
        cmd.Parameters.AddWithValue("@amountTendered", Text(sale.AmountTendered));
        cmd.Parameters.AddWithValue("@amountSubtotal", Text(sale.AmountSubtotal));
        cmd.Parameters.AddWithValue("@amountTax", Text(sale.AmountTax));
        cmd.Parameters.AddWithValue("@amountServiceCharge", Text(sale.AmountServiceCharge));
        cmd.Parameters.AddWithValue("@amountVoucher", Text(sale.AmountVoucher));
        cmd.Parameters.AddWithValue("@changeDue", Text(sale.ChangeDue));
        cmd.Parameters.AddWithValue("@created", sale.Created ?? "");
        // extraCharge is an INTEGER column; the decimal is bound as is, as BindOrder does for
        // tb_orders, and ReadDec reads either form back.
        cmd.Parameters.AddWithValue("@extraCharge", sale.ExtraCharge);
        cmd.Parameters.AddWithValue("@status", sale.Status);
        cmd.Parameters.AddWithValue("@synced", sale.Synced);
        cmd.Parameters.AddWithValue("@sellerPersonId", sale.SellerPersonId);
        cmd.Parameters.AddWithValue("@disBarcode", sale.DisBarcode ?? "");
        cmd.Parameters.AddWithValue("@discountData", OrderJson.SerializeDiscounts(sale.DiscountData));
        cmd.Parameters.AddWithValue("@details", sale.Details ?? "");
        cmd.Parameters.AddWithValue("@taxData", sale.TaxData ?? "");
        cmd.Parameters.AddWithValue("@zeroRated", sale.ZeroRated);
        cmd.Parameters.AddWithValue("@transactionId", sale.TransactionId ?? "");
        cmd.Parameters.AddWithValue("@sequence", sale.Sequence);
        cmd.Parameters.AddWithValue("@einvoiceRequested", sale.EinvoiceRequested ? 1 : 0);
        cmd.Parameters.AddWithValue("@einvoiceNumber", sale.EinvoiceNumber ?? "");
        cmd.Parameters.AddWithValue("@einvoiceUuid", sale.EinvoiceUuid ?? "");
        cmd.Parameters.AddWithValue("@einvoiceQr", sale.EinvoiceQr ?? "");
        cmd.Parameters.AddWithValue("@einvoiceSubmitted", sale.EinvoiceSubmitted ? 1 : 0);
        cmd.Parameters.AddWithValue("@einvoiceSubmittedAt", sale.EinvoiceSubmittedAt ?? "");
        cmd.Parameters.AddWithValue("@einvoiceFailReason", sale.EinvoiceFailReason ?? "");
        // voucherLabel is NOT NULL, so a null label must reach SQLite as "".
        cmd.Parameters.AddWithValue("@voucherLabel", sale.VoucherLabel ?? "");
        cmd.Parameters.AddWithValue("@party_size", sale.PartySize);
        cmd.Parameters.AddWithValue("@receiptBannerText", sale.ReceiptBannerText ?? "");
        cmd.Parameters.AddWithValue("@signReceipt", sale.SignReceipt ?? "");
        cmd.Parameters.AddWithValue("@seniorInfo", sale.SeniorInfo ?? "");
    }

    /// <summary>
    /// tb_cashup has no e-cash columns; the unused transfer_amount_cash and count_transfer columns
    /// hold AmountECash and CountECash, since e-cash is the wallet and transfer payments, so they
    /// survive a restart.
    /// </summary>
    private static void BindCashup(SqliteCommand cmd, PosCashup cashup)
    {
        cmd.Parameters.AddWithValue("@cashup_id", cashup.CashupId);
        cmd.Parameters.AddWithValue("@day", cashup.Day ?? "");
        cmd.Parameters.AddWithValue("@open_date", cashup.OpenDate ?? "");
        cmd.Parameters.AddWithValue("@close_date", cashup.CloseDate ?? "");
        cmd.Parameters.AddWithValue("@open_amount_cash", Text(cashup.OpenAmountCash));
        cmd.Parameters.AddWithValue("@open_5cent", cashup.Open5Cent);
        cmd.Parameters.AddWithValue("@open_10cent", cashup.Open10Cent);
        cmd.Parameters.AddWithValue("@open_20cent", cashup.Open20Cent);
        cmd.Parameters.AddWithValue("@open_50cent", cashup.Open50Cent);
        cmd.Parameters.AddWithValue("@open_1rm", cashup.Open1Rm);
        cmd.Parameters.AddWithValue("@open_5rm", cashup.Open5Rm);
        cmd.Parameters.AddWithValue("@open_10rm", cashup.Open10Rm);
        cmd.Parameters.AddWithValue("@open_20rm", cashup.Open20Rm);
        cmd.Parameters.AddWithValue("@open_50rm", cashup.Open50Rm);
        cmd.Parameters.AddWithValue("@open_100rm", cashup.Open100Rm);
        cmd.Parameters.AddWithValue("@transfer_amount_cash", Text(cashup.AmountECash));
        cmd.Parameters.AddWithValue("@amount_cash", Text(cashup.AmountCash));
        cmd.Parameters.AddWithValue("@amount_card", Text(cashup.AmountCard));
        cmd.Parameters.AddWithValue("@amount_voucher", Text(cashup.AmountVoucher));
        cmd.Parameters.AddWithValue("@amount_total", Text(cashup.AmountTotal));
        cmd.Parameters.AddWithValue("@count_cash", cashup.CountCash);
        cmd.Parameters.AddWithValue("@count_card", cashup.CountCard);
        cmd.Parameters.AddWithValue("@count_voucher", cashup.CountVoucher);
        cmd.Parameters.AddWithValue("@count_total", cashup.CountTotal);
        cmd.Parameters.AddWithValue("@count_transfer", cashup.CountECash);
        cmd.Parameters.AddWithValue("@closed_amount_cash", Text(cashup.ClosedAmountCash));
        cmd.Parameters.AddWithValue("@closed_amount_card", Text(cashup.ClosedAmountCard));
        cmd.Parameters.AddWithValue("@closed_amount_total", Text(cashup.ClosedAmountTotal));
        cmd.Parameters.AddWithValue("@closed_amount_due", Text(cashup.ClosedAmountDue));
    }

    private static PosSale MapSale(SqliteDataReader reader) => new()
    {
        Id = ReadInt(reader, "id"),
        SaleId = ReadInt(reader, "sale_id"),
        OrderId = ReadInt(reader, "orderId"),
        DailyId = ReadInt(reader, "dailyId"),
        RefName = ReadString(reader, "refName"),
        Items = OrderJson.DeserializeItems(ReadString(reader, "items")),
        Type = ReadString(reader, "type"),
        ServiceType = ReadString(reader, "serviceType"),
        AmountDue = ReadDec(reader, "amountDue"),
        RoundedDue = ReadDec(reader, "roundedDue"),
        AmountDis = ReadDec(reader, "amountDis"),
        AmountTendered = ReadDec(reader, "amountTendered"),
        AmountSubtotal = ReadDec(reader, "amountSubtotal"),
        AmountTax = ReadDec(reader, "amountTax"),
        AmountServiceCharge = ReadDec(reader, "amountServiceCharge"),
        AmountVoucher = ReadDec(reader, "amountVoucher"),
        ChangeDue = ReadDec(reader, "changeDue"),
        Created = ReadString(reader, "created"),
        ExtraCharge = ReadDec(reader, "extraCharge"),
        Status = ReadInt(reader, "status"),
        Synced = ReadInt(reader, "synced"),
        SellerPersonId = ReadInt(reader, "sellerPersonId"),
        DisBarcode = ReadString(reader, "disBarcode"),
        DiscountData = OrderJson.DeserializeDiscounts(ReadString(reader, "discountData")),
        Details = ReadString(reader, "details"),
        TaxData = ReadString(reader, "taxData"),
        ZeroRated = ReadInt(reader, "zeroRated"),
        TransactionId = ReadString(reader, "transactionId"),
        Sequence = ReadInt(reader, "sequence"),
        EinvoiceRequested = ReadInt(reader, "einvoiceRequested") != 0,
        EinvoiceNumber = ReadString(reader, "einvoiceNumber"),
        EinvoiceUuid = ReadString(reader, "einvoiceUuid"),
        EinvoiceQr = ReadString(reader, "einvoiceQr"),
        EinvoiceSubmitted = ReadInt(reader, "einvoiceSubmitted") != 0,
        EinvoiceSubmittedAt = ReadString(reader, "einvoiceSubmittedAt"),
        EinvoiceFailReason = ReadString(reader, "einvoiceFailReason"),
        VoucherLabel = ReadString(reader, "voucherLabel"),
        PartySize = ReadInt(reader, "party_size"),
        ReceiptBannerText = ReadString(reader, "receiptBannerText"),
        SignReceipt = ReadString(reader, "signReceipt"),
        SeniorInfo = ReadString(reader, "seniorInfo"),
    };

    private static PosCashup MapCashup(SqliteDataReader reader) => new()
    {
        Id = ReadInt(reader, "id"),
        CashupId = ReadInt(reader, "cashup_id"),
        Day = ReadString(reader, "day"),
        OpenDate = ReadString(reader, "open_date"),
        CloseDate = ReadString(reader, "close_date"),
        OpenAmountCash = ReadDec(reader, "open_amount_cash"),
        Open5Cent = ReadInt(reader, "open_5cent"),
        Open10Cent = ReadInt(reader, "open_10cent"),
        Open20Cent = ReadInt(reader, "open_20cent"),
        Open50Cent = ReadInt(reader, "open_50cent"),
        Open1Rm = ReadInt(reader, "open_1rm"),
        Open5Rm = ReadInt(reader, "open_5rm"),
        Open10Rm = ReadInt(reader, "open_10rm"),
        Open20Rm = ReadInt(reader, "open_20rm"),
        Open50Rm = ReadInt(reader, "open_50rm"),
        Open100Rm = ReadInt(reader, "open_100rm"),
        AmountECash = ReadDec(reader, "transfer_amount_cash"),
        AmountCash = ReadDec(reader, "amount_cash"),
        AmountCard = ReadDec(reader, "amount_card"),
        AmountVoucher = ReadDec(reader, "amount_voucher"),
        AmountTotal = ReadDec(reader, "amount_total"),
        CountCash = ReadInt(reader, "count_cash"),
        CountCard = ReadInt(reader, "count_card"),
        CountECash = ReadInt(reader, "count_transfer"),
        CountVoucher = ReadInt(reader, "count_voucher"),
        CountTotal = ReadInt(reader, "count_total"),
        ClosedAmountCash = ReadDec(reader, "closed_amount_cash"),
        ClosedAmountCard = ReadDec(reader, "closed_amount_card"),
        ClosedAmountTotal = ReadDec(reader, "closed_amount_total"),
        ClosedAmountDue = ReadDec(reader, "closed_amount_due"),
    };
}
