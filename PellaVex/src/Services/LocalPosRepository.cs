/*
 * Keeps point-of-sale state in SQLite: dining tables joined to their orders, the orders, takeouts,
 * the tb_errors log, held sales and the layout of regular and split table rows. Each public method
 * hands a lambda to DatabaseService, using ExecuteInTransactionAsync where several statements must
 * commit together, and Command attaches that transaction to each statement. Reads map columns by
 * name through ReadInt, ReadDec and ReadString, which turn NULL or unparsable values into 0 or "".
 * Orders are written through BindOrder, with amounts as two-place text. Layout rebuilds park the
 * split-row names, delete rows with split 0, insert the new rows, then renumber the split rows.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed partial class LocalPosRepository : IHeldSaleStore
{
    /// <summary>
    /// Every method works only through the connection, and the transaction where there is one, that
    /// this service hands to its lambda.
    /// </summary>
    private readonly DatabaseService _db;

    public const string BackupBegin = "2021-09-01 00:00:00";
    public const string BackupEnd = "2022-12-31 00:00:00";

    public LocalPosRepository(DatabaseService db) => _db = db;

    public async Task<List<TableWithOrder>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Order columns are wrapped in IFNULL so a free table reads as zeros and empty text.
            // created is left bare so it stays NULL when no order row matched, which is how
            // MapTableJoin spots a missing order. zoneId, orderItems and orderStatus are the
            // aliases MapTableJoin reads.
            cmd.CommandText = """
                SELECT
                    a.id as id,
                    a.name as name,
                    a.orderId as orderId,
                    a.tabId as zoneId,
                    a.status as status,
                    a.guestCount as guestCount,
                    a.adultCount as adultCount,
                    a.childCount as childCount,
                    a.bookingTime as bookingTime,
                    a.groupId as groupId,
                    IFNULL(a.displayName,'') displayName,
                    IFNULL(a.textColor,'') textColor,
                    IFNULL(a.split,0) split,
                    IFNULL(a.splitFromTable,0) splitFromTable,
                    IFNULL(a.splitFromOrder,0) splitFromOrder,
                    IFNULL(a.splitFromName,'') splitFromName,
                    IFNULL(b.items,'') orderItems,
                    IFNULL(b.amountDis,0) amountDis,
                    IFNULL(b.amountDue,0) amountDue,
                    IFNULL(b.amountDueGroup,0) amountDueGroup,
                    IFNULL(b.amountSubtotal,0) amountSubtotal,
                    IFNULL(b.amountTax,0) amountTax,
                    IFNULL(b.amountServiceCharge,0) amountServiceCharge,
                    IFNULL(b.status, 0) orderStatus,
                    IFNULL(b.takeout, 0) takeout,
                    IFNULL(b.delivery, 0) delivery,
                    IFNULL(b.disType, '0') disType,
                    IFNULL(b.disValue, '') disValue,
                    IFNULL(b.disBarcode, '') disBarcode,
                    IFNULL(b.extraCharge, 0) extraCharge,
                    IFNULL(b.dailyId, 0) dailyId,
                    IFNULL(b.lastOrderItemLine, 0) lastOrderItemLine,
                    IFNULL(b.discountData, '[]') discountData,
                    IFNULL(b.hasServiceCharge, 0) hasServiceCharge,
                    IFNULL(b.signReceipt, '') signReceipt,
                    IFNULL(b.seniorInfo, '') seniorInfo,
                    IFNULL(b.zeroRated, 0) zeroRated,
                    IFNULL(b.party_size, 0) party_size,
                    created as created
                FROM tb_tables a LEFT JOIN tb_orders b ON a.orderId = b.id
                ORDER BY a.id
                """;
            using var reader = cmd.ExecuteReader();
            var list = new List<TableWithOrder>();
            while (reader.Read())
                list.Add(MapTableJoin(reader));
            return list;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PosOrder?> GetOrderAsync(int orderId, CancellationToken cancellationToken = default)
    {
        // Ids of 0 or less mean no order and return null without opening a query.
        if (orderId <= 0)
            return null;

        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM tb_orders WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", orderId);
            using var reader = cmd.ExecuteReader();
            // SELECT * over tb_orders alone has a single id and status column, so MapOrderRow's
            // by-name reads are unambiguous. No matching row gives null.
            return reader.Read() ? MapOrderRow(reader) : null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills defaults on the passed order object before inserting it, then stores the new id in
    /// order.Id and returns it.
    /// </summary>
    public async Task<int> AddOrderAsync(PosOrder order, CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            if (string.IsNullOrWhiteSpace(order.Created))
                order.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Only a DailyId of 0 or below is replaced. This runs outside a transaction, unlike
            // the same step in SaveTableOrderAsync.
            if (order.DailyId <= 0)
                order.DailyId = NextDailyId(conn);
            // Only None becomes Ordered; any other status the caller set is kept.
            order.Status = order.Status == EnumOrderStatus.None ? EnumOrderStatus.Ordered : order.Status;

            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO tb_orders(items, amountDis, amountDue, amountDueGroup, amountSubtotal, amountTax, amountServiceCharge, disValue, disType, extraCharge, takeout, delivery, status, created, dailyId, groupId, disBarcode, discountData, lastOrderItemLine, hasServiceCharge, signReceipt, seniorInfo, zeroRated, party_size)
                VALUES(@items,@amountDis,@amountDue,@amountDueGroup,@amountSubtotal,@amountTax,@amountServiceCharge,@disValue,@disType,@extraCharge,@takeout,@delivery,@status,@created,@dailyId,@groupId,@disBarcode,@discountData,@lastOrderItemLine,@hasServiceCharge,@signReceipt,@seniorInfo,@zeroRated,@party_size)
                """;
            BindOrder(cmd, order);
            cmd.ExecuteNonQuery();

            // Read on the same connection right after the insert, so it gives this row's id.
            using var idCmd = conn.CreateCommand();
            idCmd.CommandText = "SELECT last_insert_rowid()";
            order.Id = Convert.ToInt32(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            return order.Id;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// created, dailyId, signReceipt, seniorInfo and zeroRated are absent from the SET list, so an
    /// update keeps their stored values even though BindOrder binds them. An id matching no row
    /// changes nothing.
    /// </summary>
    public async Task UpdateOrderAsync(PosOrder order, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE tb_orders SET items = @items, amountDis = @amountDis, amountDue = @amountDue, amountDueGroup = @amountDueGroup, amountSubtotal = @amountSubtotal, amountTax = @amountTax, amountServiceCharge = @amountServiceCharge, disValue = @disValue, disType = @disType, takeout = @takeout, delivery = @delivery, status = @status, extraCharge = @extraCharge, groupId = @groupId, disBarcode = @disBarcode, discountData = @discountData, lastOrderItemLine = @lastOrderItemLine, hasServiceCharge = @hasServiceCharge, party_size = @party_size WHERE id = @id
                """;
            BindOrder(cmd, order);
            cmd.Parameters.AddWithValue("@id", order.Id);
            cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteOrderAsync(int orderId, CancellationToken cancellationToken = default)
    {
        // Ids of 0 or less are ignored, as in GetOrderAsync.
        if (orderId <= 0)
            return;

        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM tb_orders WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", orderId);
            cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the table row with no transaction and leaves the order row untouched.
    /// </summary>
    public async Task UpdateTableAsync(PosTable table, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn => UpdateTable(conn, table, null), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves a table's cart and the table row in one transaction. Both the table and order objects
    /// are updated in memory, so the caller sees the new ids and state.
    /// </summary>
    public async Task SaveTableOrderAsync(PosTable table, PosOrder order, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            // An emptied cart frees the table. The stored order row is deleted if it has an id,
            // and the table goes back to idle. The order object is cleared to Id 0, DailyId 0,
            // status None and no created time, so the next save inserts a fresh order.
            if (order.Items.Count == 0)
            {
                if (order.Id > 0)
                {
                    using var del = Command(conn, tx, "DELETE FROM tb_orders WHERE id = @id");
                    del.Parameters.AddWithValue("@id", order.Id);
                    del.ExecuteNonQuery();
                }

                ResetTable(table);
                order.Id = 0;
                order.DailyId = 0;
                order.Status = EnumOrderStatus.None;
                order.Created = "";
                UpdateTable(conn, table, tx);
                return 0;
            }

            // First save of a cart: the order gets status Ordered and a local created time. If it
            // has no DailyId, it gets the next one, read inside this same transaction.
            if (order.Id <= 0)
            {
                order.Status = EnumOrderStatus.Ordered;
                if (string.IsNullOrWhiteSpace(order.Created))
                    order.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                if (order.DailyId <= 0)
                    order.DailyId = NextDailyId(conn, tx);

                using (var cmd = Command(conn, tx, """
                    INSERT INTO tb_orders(items, amountDis, amountDue, amountDueGroup, amountSubtotal, amountTax, amountServiceCharge, disValue, disType, extraCharge, takeout, delivery, status, created, dailyId, groupId, disBarcode, discountData, lastOrderItemLine, hasServiceCharge, signReceipt, seniorInfo, zeroRated, party_size)
                    VALUES(@items,@amountDis,@amountDue,@amountDueGroup,@amountSubtotal,@amountTax,@amountServiceCharge,@disValue,@disType,@extraCharge,@takeout,@delivery,@status,@created,@dailyId,@groupId,@disBarcode,@discountData,@lastOrderItemLine,@hasServiceCharge,@signReceipt,@seniorInfo,@zeroRated,@party_size)
                    """))
                {
                    BindOrder(cmd, order);
                    cmd.ExecuteNonQuery();
                }

                using var idCmd = Command(conn, tx, "SELECT last_insert_rowid()");
                order.Id = Convert.ToInt32(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                // The table mirrors the new order's id, created time, dailyId and amount in
                // memory. Of these, UpdateTable writes only orderId and status; the rest are
                // rebuilt from the joined order on the next read.
                table.OrderId = order.Id;
                table.Status = EnumTableStatus.Ordered;
                table.Created = order.Created;
                table.DailyId = order.DailyId;
                // PosTable.AmountDue is a double, so the decimal is converted here; 12.50m becomes
                // 12.5.
                table.AmountDue = (double)order.AmountDue;
            }
            else
            {
                using var cmd = Command(conn, tx, """
                    UPDATE tb_orders SET items = @items, amountDis = @amountDis, amountDue = @amountDue, amountDueGroup = @amountDueGroup, amountSubtotal = @amountSubtotal, amountTax = @amountTax, amountServiceCharge = @amountServiceCharge, disValue = @disValue, disType = @disType, takeout = @takeout, delivery = @delivery, status = @status, extraCharge = @extraCharge, groupId = @groupId, disBarcode = @disBarcode, discountData = @discountData, lastOrderItemLine = @lastOrderItemLine, hasServiceCharge = @hasServiceCharge, party_size = @party_size WHERE id = @id
                    """);
                BindOrder(cmd, order);
                cmd.Parameters.AddWithValue("@id", order.Id);
                cmd.ExecuteNonQuery();
                table.OrderId = order.Id;
                table.Status = EnumTableStatus.Ordered;
                table.DailyId = order.DailyId;
                table.AmountDue = (double)order.AmountDue;
                // A created time already on the table is kept; only a blank one is filled from the
                // order.
                if (string.IsNullOrWhiteSpace(table.Created))
                    table.Created = order.Created;
            }

            // Every non-empty save ends by writing orderId and Ordered status to the table row.
            UpdateTable(conn, table, tx);
            return order.Id;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Seeds tb_tables only when it has no row with a positive id; otherwise it returns without
    /// writing.
    /// </summary>
    public async Task EnsureTablesSeededAsync(IReadOnlyList<PosTable>? seed = null, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            using var count = Command(conn, tx, "SELECT COUNT(1) FROM tb_tables WHERE id > 0");
            if (Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                return 0;

            // A null or empty seed list falls back to DebugDummyTables.CreateWebFallbackTables.
            IReadOnlyList<PosTable> rows = seed is { Count: > 0 }
                ? seed
                : DebugDummyTables.CreateWebFallbackTables(19);

            // Rows with an id of 0 or less are skipped, and the rest are inserted in ascending id
            // order as free tables. Each gets orderId, status and counts of 0, an empty
            // bookingTime and last_modified set to the current Unix time.
            foreach (var t in rows.Where(t => t.Id > 0).OrderBy(t => t.Id))
            {
                using var ins = Command(conn, tx, """
                    INSERT INTO tb_tables(id, name, orderId, groupId, tabId, status, guestCount, adultCount, childCount, bookingTime, displayName, last_modified)
                    VALUES(@id,@name,0,@groupId,@tabId,0,0,0,0,'',@displayName,strftime('%s','now'))
                    """);
                ins.Parameters.AddWithValue("@id", t.Id);
                ins.Parameters.AddWithValue("@name", t.Name);
                ins.Parameters.AddWithValue("@groupId", t.GroupId);
                ins.Parameters.AddWithValue("@tabId", t.ZoneId);
                ins.Parameters.AddWithValue("@displayName", t.DisplayName ?? "");
                ins.ExecuteNonQuery();
            }

            // The logged count covers only the rows actually inserted, those with positive ids.
            AppLog.Info($"[DB] Seeded tb_tables count={rows.Count(t => t.Id > 0)}");
            return rows.Count;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the table to idle in memory and writes it in a transaction. The order row it pointed
    /// at stays in tb_orders.
    /// </summary>
    public async Task ResetPaidTableAsync(PosTable table, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            ResetTable(table);
            UpdateTable(conn, table, tx);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same write as UpdateTableAsync, through the ExecuteAsync overload typed to object?.
    /// </summary>
    public async Task UpdateTableMetaAsync(PosTable table, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync<object?>(conn =>
        {
            UpdateTable(conn, table, null);
            return null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets only displayName, storing null as "". An unknown id updates nothing.
    /// </summary>
    public async Task UpdateTableDisplayNameAsync(int tableId, string displayName, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync<object?>(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE tb_tables SET displayName = @name WHERE id = @id";
            cmd.Parameters.AddWithValue("@name", displayName ?? "");
            cmd.Parameters.AddWithValue("@id", tableId);
            cmd.ExecuteNonQuery();
            return null;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateTableTextColorAsync(int tableId, string textColor, CancellationToken cancellationToken = default)
    {
        // Normalized with the same helper MapTableJoin applies on read. textColor is not in
        // UpdateTable's SET list, so table saves do not overwrite it.
        var color = TableTextColors.Normalize(textColor);
        await _db.ExecuteAsync<object?>(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE tb_tables SET textColor = @color WHERE id = @id";
            cmd.Parameters.AddWithValue("@color", color);
            cmd.Parameters.AddWithValue("@id", tableId);
            cmd.ExecuteNonQuery();
            return null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists takeouts whose status is not 5, in id order. Each has an Order: the joined order, or
    /// an empty order marked Takeout.
    /// </summary>
    public async Task<List<PosTakeout>> GetTakeoutsAsync(CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // b.* follows the takeout columns, so id and status appear twice; GetOrdinal returns
            // the last match, so the takeout id is aliased to takeoutId and its status is read
            // by position (TicketStatusOf).
            cmd.CommandText = """
                SELECT a.id AS takeoutId, a.name, a.orderId, a.status,
                       IFNULL(a.phone,'') phone,
                       IFNULL(a.externalOrderId,'') externalOrderId,
                       IFNULL(a.orderSn,0) orderSn,
                       b.*
                FROM tb_takeouts a
                LEFT JOIN tb_orders b ON a.orderId = b.id
                WHERE a.status <> 5
                ORDER BY a.id
                """;
            using var reader = cmd.ExecuteReader();
            var list = new List<PosTakeout>();
            while (reader.Read())
                list.Add(MapTakeoutJoin(reader));
            return list;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task AddTakeoutAsync(PosTakeout takeout, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Only name, orderId and status are written here. phone, externalOrderId and orderSn
            // are first written by UpdateTakeoutAsync or a save.
            cmd.CommandText = "INSERT INTO tb_takeouts(name, orderId, status) VALUES(@name,@orderId,@status)";
            cmd.Parameters.AddWithValue("@name", takeout.Name ?? "");
            cmd.Parameters.AddWithValue("@orderId", takeout.OrderId);
            cmd.Parameters.AddWithValue("@status", takeout.Status);
            cmd.ExecuteNonQuery();
            using var idCmd = conn.CreateCommand();
            idCmd.CommandText = "SELECT last_insert_rowid()";
            takeout.Id = Convert.ToInt32(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            return takeout.Id;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateTakeoutAsync(PosTakeout takeout, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Same SET list as UpdateTakeoutRow, run without a transaction.
            cmd.CommandText = """
                UPDATE tb_takeouts SET orderId = @orderId, status = @status, name = @name,
                    externalOrderId = @externalOrderId, orderSn = @orderSn, phone = @phone
                WHERE id = @id
                """;
            cmd.Parameters.AddWithValue("@orderId", takeout.OrderId);
            cmd.Parameters.AddWithValue("@status", takeout.Status);
            cmd.Parameters.AddWithValue("@name", takeout.Name ?? "");
            cmd.Parameters.AddWithValue("@externalOrderId", takeout.ExternalOrderId ?? "");
            cmd.Parameters.AddWithValue("@orderSn", takeout.OrderSn);
            cmd.Parameters.AddWithValue("@phone", takeout.Phone ?? "");
            cmd.Parameters.AddWithValue("@id", takeout.Id);
            cmd.ExecuteNonQuery();
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes only the takeout row; its order stays in tb_orders.
    /// </summary>
    public async Task DeleteTakeoutAsync(int takeoutId, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM tb_takeouts WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", takeoutId);
            cmd.ExecuteNonQuery();
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same three cases as SaveTicketOrderAsync. An empty cart sets status 0 and keeps orderId and
    /// the order row; a new order is inserted as Ordered and linked with status 1; an existing one
    /// is updated. No dailyId is assigned, so order.DailyId goes in as given.
    /// </summary>
    public async Task SaveTakeoutOrderAsync(PosTakeout takeout, PosOrder order, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            if (order.Items.Count == 0)
            {
                takeout.Status = 0;
                UpdateTakeoutRow(conn, tx, takeout);
                return 0;
            }

            if (order.Id <= 0)
            {
                order.Status = EnumOrderStatus.Ordered;
                if (string.IsNullOrWhiteSpace(order.Created))
                    order.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                using (var cmd = Command(conn, tx, """
                    INSERT INTO tb_orders(items, amountDis, amountDue, amountDueGroup, amountSubtotal, amountTax, amountServiceCharge, disValue, disType, extraCharge, takeout, delivery, status, created, dailyId, groupId, disBarcode, discountData, lastOrderItemLine, hasServiceCharge, signReceipt, seniorInfo, zeroRated, party_size)
                    VALUES(@items,@amountDis,@amountDue,@amountDueGroup,@amountSubtotal,@amountTax,@amountServiceCharge,@disValue,@disType,@extraCharge,@takeout,@delivery,@status,@created,@dailyId,@groupId,@disBarcode,@discountData,@lastOrderItemLine,@hasServiceCharge,@signReceipt,@seniorInfo,@zeroRated,@party_size)
                    """))
                {
                    BindOrder(cmd, order);
                    cmd.ExecuteNonQuery();
                }

                using var idCmd = Command(conn, tx, "SELECT last_insert_rowid()");
                order.Id = Convert.ToInt32(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                takeout.OrderId = order.Id;
                takeout.Status = 1;
            }
            else
            {
                using var cmd = Command(conn, tx, """
                    UPDATE tb_orders SET items = @items, amountDis = @amountDis, amountDue = @amountDue, amountDueGroup = @amountDueGroup, amountSubtotal = @amountSubtotal, amountTax = @amountTax, amountServiceCharge = @amountServiceCharge, disValue = @disValue, disType = @disType, takeout = @takeout, delivery = @delivery, status = @status, extraCharge = @extraCharge, groupId = @groupId, disBarcode = @disBarcode, discountData = @discountData, lastOrderItemLine = @lastOrderItemLine, hasServiceCharge = @hasServiceCharge, party_size = @party_size WHERE id = @id
                    """);
                BindOrder(cmd, order);
                cmd.Parameters.AddWithValue("@id", order.Id);
                cmd.ExecuteNonQuery();
                takeout.OrderId = order.Id;
                takeout.Status = 1;
            }

            UpdateTakeoutRow(conn, tx, takeout);
            return order.Id;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes warnings only and changes no data. The first pass reports tables whose orderId names
    /// a row missing from tb_orders; the second reports orders that no table refers to.
    /// </summary>
    public async Task LogRecoveryAsync(CancellationToken cancellationToken = default)
    {
        var tables = await GetTablesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var row in tables)
        {
            if (row.Table.OrderId > 0 && row.OrderMissing)
                AppLog.Warn($"[DB] Missing order orderId={row.Table.OrderId} tableId={row.Table.Id}");
        }

        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Only tb_tables is checked, so an order linked solely from a takeout or other ticket
            // row is reported too. The orderId > 0 filter also keeps NULL out of the NOT IN list,
            // where a single NULL would make the test match no row.
            cmd.CommandText = """
                SELECT id FROM tb_orders
                WHERE id NOT IN (SELECT orderId FROM tb_tables WHERE orderId > 0)
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                AppLog.Warn($"[DB] Orphan order {reader.GetInt32(0)}");
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Attaches tx to the new command, or no transaction when it is null. Microsoft.Data.Sqlite
    /// refuses to run a command without the connection's pending transaction, so statements inside
    /// ExecuteInTransactionAsync must be built here with tx.
    /// </summary>
    internal static SqliteCommand Command(SqliteConnection conn, SqliteTransaction? tx, string sql)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd;
    }

    /// <summary>
    /// Writes seating, booking, status, grouping, zone, display name and split origin by id. name,
    /// textColor and split are not in the SET list, and neither are AmountDue, Created, DailyId and
    /// PartySize, which MapTableJoin takes from the joined order.
    /// </summary>
    private static void UpdateTable(SqliteConnection conn, PosTable table, SqliteTransaction? tx)
    {
        using var cmd = Command(conn, tx, """
            UPDATE tb_tables SET orderId = @orderId, guestCount = @guestCount, adultCount = @adultCount, childCount = @childCount, bookingTime = @bookingTime, status = @status, groupId = @groupId, tabId = @tabId, displayName = @displayName, splitFromTable = @splitFromTable, splitFromOrder = @splitFromOrder, splitFromName = @splitFromName WHERE id = @id
            """);
        cmd.Parameters.AddWithValue("@orderId", table.OrderId);
        cmd.Parameters.AddWithValue("@guestCount", table.GuestCount);
        cmd.Parameters.AddWithValue("@adultCount", table.AdultCount);
        cmd.Parameters.AddWithValue("@childCount", table.ChildCount);
        // Reserved is stored in the bookingTime column; null becomes "".
        cmd.Parameters.AddWithValue("@bookingTime", table.Reserved ?? "");
        cmd.Parameters.AddWithValue("@status", table.Status);
        cmd.Parameters.AddWithValue("@groupId", table.GroupId);
        cmd.Parameters.AddWithValue("@tabId", table.ZoneId);
        cmd.Parameters.AddWithValue("@displayName", table.DisplayName ?? "");
        cmd.Parameters.AddWithValue("@splitFromTable", table.SplitFromTable);
        cmd.Parameters.AddWithValue("@splitFromOrder", table.SplitFromOrder);
        cmd.Parameters.AddWithValue("@splitFromName", table.SplitFromName ?? "");
        cmd.Parameters.AddWithValue("@id", table.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears the in-memory order link, guest counts, grouping, the order-derived fields and the
    /// split origin. Reserved, DisplayName, ZoneId, TextColor and Name are kept.
    /// </summary>
    private static void ResetTable(PosTable table)
    {
        table.OrderId = 0;
        table.Status = EnumTableStatus.None;
        table.GuestCount = 0;
        table.AdultCount = 0;
        table.ChildCount = 0;
        table.GroupId = 0;
        table.AmountDue = 0;
        table.Created = "";
        table.DailyId = 0;
        table.PartySize = 0;
        table.SplitFromTable = 0;
        table.SplitFromOrder = 0;
        table.SplitFromName = "";
    }

    /// <summary>
    /// Binds every column of the INSERT, and the UPDATE statements use a subset. Amounts pass
    /// through Text as rounded strings, while ExtraCharge is bound as its own value. Booleans
    /// become 1 or 0, null text becomes "" (disType becomes "0"), and items and discounts are
    /// serialized to JSON by OrderJson.
    /// </summary>
    private static void BindOrder(SqliteCommand cmd, PosOrder order)
    {
        cmd.Parameters.AddWithValue("@items", OrderJson.SerializeItems(order.Items));
        cmd.Parameters.AddWithValue("@amountDis", Text(order.AmountDis));
        cmd.Parameters.AddWithValue("@amountDue", Text(order.AmountDue));
        cmd.Parameters.AddWithValue("@amountDueGroup", Text(order.AmountDueGroup));
        cmd.Parameters.AddWithValue("@amountSubtotal", Text(order.AmountSubtotal));
        cmd.Parameters.AddWithValue("@amountTax", Text(order.AmountTax));
        cmd.Parameters.AddWithValue("@amountServiceCharge", Text(order.AmountServiceCharge));
        cmd.Parameters.AddWithValue("@disValue", order.DisValue ?? "");
        cmd.Parameters.AddWithValue("@disType", order.DisType ?? "0");
        cmd.Parameters.AddWithValue("@extraCharge", order.ExtraCharge);
        cmd.Parameters.AddWithValue("@takeout", order.Takeout ? 1 : 0);
        cmd.Parameters.AddWithValue("@delivery", order.Delivery ? 1 : 0);
        cmd.Parameters.AddWithValue("@status", order.Status);
        cmd.Parameters.AddWithValue("@created", order.Created ?? "");
        cmd.Parameters.AddWithValue("@dailyId", order.DailyId);
        cmd.Parameters.AddWithValue("@groupId", order.GroupId);
        cmd.Parameters.AddWithValue("@disBarcode", order.DisBarcode ?? "");
        cmd.Parameters.AddWithValue("@discountData", OrderJson.SerializeDiscounts(order.DiscountData));
        cmd.Parameters.AddWithValue("@lastOrderItemLine", order.LastOrderItemLine);
        cmd.Parameters.AddWithValue("@hasServiceCharge", order.HasServiceCharge);
        cmd.Parameters.AddWithValue("@signReceipt", order.SignReceipt ?? "");
        cmd.Parameters.AddWithValue("@seniorInfo", order.SeniorInfo ?? "");
        cmd.Parameters.AddWithValue("@zeroRated", order.ZeroRated);
        cmd.Parameters.AddWithValue("@party_size", order.PartySize);
    }

    /// <summary>
    /// Returns MAX(dailyId) + 1 over every tb_orders row. With 41 as the highest stored value the
    /// result is 42, and an empty table or all-NULL dailyId gives 1, since IFNULL turns the empty
    /// MAX into 0.
    /// </summary>
    private static int NextDailyId(SqliteConnection conn, SqliteTransaction? tx = null)
    {
        using var cmd = Command(conn, tx, "SELECT IFNULL(MAX(dailyId), 0) FROM tb_orders");
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) + 1;
    }

    /// <summary>
    /// Builds the PosTable and its order from one row of the GetTablesAsync query.
    /// </summary>
    private static TableWithOrder MapTableJoin(SqliteDataReader reader)
    {
        var tableId = ReadInt(reader, "id");
        var orderId = ReadInt(reader, "orderId");
        var created = ReadString(reader, "created");
        var orderItems = ReadString(reader, "orderItems");
        // True only when the table names an order id and the join found nothing, seen as a NULL
        // created. orderId 3 with no tb_orders row 3 gives true; orderId 0 gives false.
        var orderMissing = orderId > 0 && reader.IsDBNull(reader.GetOrdinal("created"));

        // The order is built whenever it is not missing, a free table included, where every value
        // is an IFNULL default. That order still feeds the zero AmountDue, empty Created and zero
        // PartySize and DailyId of the table below, and is dropped from the result at the end.
        var order = !orderMissing
            ? new PosOrder
            {
                Id = orderId,
                DailyId = ReadInt(reader, "dailyId"),
                RefId = tableId,
                RefName = ReadString(reader, "displayName"),
                Items = OrderJson.DeserializeItems(orderItems),
                AmountDis = ReadDec(reader, "amountDis"),
                AmountDue = ReadDec(reader, "amountDue"),
                AmountDueGroup = ReadDec(reader, "amountDueGroup"),
                AmountSubtotal = ReadDec(reader, "amountSubtotal"),
                AmountTax = ReadDec(reader, "amountTax"),
                AmountServiceCharge = ReadDec(reader, "amountServiceCharge"),
                Status = ReadInt(reader, "orderStatus"),
                Created = created,
                Takeout = ReadInt(reader, "takeout") == 1,
                Delivery = ReadInt(reader, "delivery") == 1,
                DisType = ReadString(reader, "disType"),
                DisValue = ReadString(reader, "disValue"),
                DisBarcode = ReadString(reader, "disBarcode"),
                ExtraCharge = ReadDec(reader, "extraCharge"),
                GroupId = ReadInt(reader, "groupId"),
                DiscountData = OrderJson.DeserializeDiscounts(ReadString(reader, "discountData")),
                LastOrderItemLine = ReadInt(reader, "lastOrderItemLine"),
                HasServiceCharge = ReadInt(reader, "hasServiceCharge"),
                SignReceipt = ReadString(reader, "signReceipt"),
                SeniorInfo = ReadString(reader, "seniorInfo"),
                ZeroRated = ReadInt(reader, "zeroRated"),
                PartySize = ReadInt(reader, "party_size"),
            }
            : null;
        // A blank displayName is derived from the fixed name by DisplayNameHelper.FromTableName.
        var displayName = ReadString(reader, "displayName");
        var fixedName = ReadString(reader, "name");
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = DisplayNameHelper.FromTableName(fixedName);
        if (order is not null)
        {
            // On a split row with a non-blank splitFromName, the order's reference name becomes
            // splitFromName. Otherwise a blank RefName takes the table's display name.
            var splitFromName = ReadString(reader, "splitFromName");
            if (ReadInt(reader, "split") != 0 && !string.IsNullOrWhiteSpace(splitFromName))
                order.RefName = splitFromName;
            else if (string.IsNullOrWhiteSpace(order.RefName))
                order.RefName = displayName;
        }
        var table = new PosTable
        {
            Id = tableId,
            Name = fixedName,
            OrderId = orderId,
            GuestCount = ReadInt(reader, "guestCount"),
            AdultCount = ReadInt(reader, "adultCount"),
            ChildCount = ReadInt(reader, "childCount"),
            Reserved = ReadString(reader, "bookingTime"),
            Status = ReadInt(reader, "status"),
            GroupId = ReadInt(reader, "groupId"),
            ZoneId = ReadInt(reader, "zoneId"),
            DisplayName = displayName,
            TextColor = TableTextColors.Normalize(ReadString(reader, "textColor")),
            Split = ReadInt(reader, "split"),
            SplitFromTable = ReadInt(reader, "splitFromTable"),
            SplitFromOrder = ReadInt(reader, "splitFromOrder"),
            SplitFromName = ReadString(reader, "splitFromName"),
            AmountDue = (double)(order?.AmountDue ?? 0),
            Created = order?.Created ?? "",
            PartySize = order?.PartySize ?? 0,
            DailyId = order?.DailyId ?? 0,
        };
        // Order is null both for a free table and for a missing order. OrderMissing tells the
        // second case apart for LogRecoveryAsync.
        return new TableWithOrder { Table = table, Order = orderId > 0 ? order : null, OrderMissing = orderMissing };
    }

    /// <summary>
    /// Same update as UpdateTakeoutAsync, attached to the save's transaction.
    /// </summary>
    private static void UpdateTakeoutRow(SqliteConnection conn, SqliteTransaction tx, PosTakeout takeout)
    {
        using var cmd = Command(conn, tx, """
            UPDATE tb_takeouts SET orderId = @orderId, status = @status, name = @name,
                externalOrderId = @externalOrderId, orderSn = @orderSn, phone = @phone
            WHERE id = @id
            """);
        cmd.Parameters.AddWithValue("@orderId", takeout.OrderId);
        cmd.Parameters.AddWithValue("@status", takeout.Status);
        cmd.Parameters.AddWithValue("@name", takeout.Name ?? "");
        cmd.Parameters.AddWithValue("@externalOrderId", takeout.ExternalOrderId ?? "");
        cmd.Parameters.AddWithValue("@orderSn", takeout.OrderSn);
        cmd.Parameters.AddWithValue("@phone", takeout.Phone ?? "");
        cmd.Parameters.AddWithValue("@id", takeout.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The id comes from the takeoutId alias and the status from TicketStatusOf. A non-NULL created
    /// shows the join found the order; otherwise an empty order marked Takeout is attached.
    /// </summary>
    private static PosTakeout MapTakeoutJoin(SqliteDataReader reader)
    {
        var takeout = new PosTakeout
        {
            Id = ReadInt(reader, "takeoutId"),
            Name = ReadString(reader, "name"),
            OrderId = ReadInt(reader, "orderId"),
            Status = TicketStatusOf(reader),
            Phone = ReadString(reader, "phone"),
            ExternalOrderId = ReadString(reader, "externalOrderId"),
            OrderSn = ReadInt(reader, "orderSn"),
        };
        if (takeout.OrderId > 0 && !reader.IsDBNull(reader.GetOrdinal("created")))
        {
            takeout.Order = MapOrderRow(reader);
            takeout.Order.Id = takeout.OrderId;
            takeout.Order.RefId = takeout.Id;
            takeout.Order.RefName = takeout.Name;
            // Takeout is forced to true whatever the stored order row holds, while Delivery stays
            // as read from the row.
            takeout.Order.Takeout = true;
        }
        else
        {
            takeout.Order = new PosOrder { RefId = takeout.Id, RefName = takeout.Name, Takeout = true };
        }
        return takeout;
    }

    /// <summary>
    /// The ticket's own status in a join with b.*: GetOrdinal("status") gives the last column of
    /// that name, the order's, so the ticket's is read as the first.
    /// </summary>
    private static int TicketStatusOf(SqliteDataReader reader)
    {
        // The first "status" column is the ticket's, because every ticket query lists a.status
        // before b.*. NULL gives 0, and so does a result with no status column.
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), "status", StringComparison.OrdinalIgnoreCase))
                return reader.IsDBNull(i) ? 0 : Convert.ToInt32(reader.GetValue(i), CultureInfo.InvariantCulture);
        }
        return 0;
    }

    /// <summary>
    /// Reads one order by column name. In the ticket joins, "id" and "status" resolve to the
    /// order's columns; those callers then set Id to the ticket's orderId and fill RefId, RefName
    /// and the kind flags.
    /// </summary>
    private static PosOrder MapOrderRow(SqliteDataReader reader) => new()
    {
        Id = ReadInt(reader, "id"),
        DailyId = ReadInt(reader, "dailyId"),
        Items = OrderJson.DeserializeItems(ReadString(reader, "items")),
        AmountDis = ReadDec(reader, "amountDis"),
        AmountDue = ReadDec(reader, "amountDue"),
        AmountDueGroup = ReadDec(reader, "amountDueGroup"),
        AmountSubtotal = ReadDec(reader, "amountSubtotal"),
        AmountTax = ReadDec(reader, "amountTax"),
        AmountServiceCharge = ReadDec(reader, "amountServiceCharge"),
        DisValue = ReadString(reader, "disValue"),
        DisType = ReadString(reader, "disType"),
        DisBarcode = ReadString(reader, "disBarcode"),
        Status = ReadInt(reader, "status"),
        Created = ReadString(reader, "created"),
        Takeout = ReadInt(reader, "takeout") == 1,
        Delivery = ReadInt(reader, "delivery") == 1,
        ExtraCharge = ReadDec(reader, "extraCharge"),
        GroupId = ReadInt(reader, "groupId"),
        DiscountData = OrderJson.DeserializeDiscounts(ReadString(reader, "discountData")),
        LastOrderItemLine = ReadInt(reader, "lastOrderItemLine"),
        HasServiceCharge = ReadInt(reader, "hasServiceCharge"),
        SignReceipt = ReadString(reader, "signReceipt"),
        SeniorInfo = ReadString(reader, "seniorInfo"),
        ZeroRated = ReadInt(reader, "zeroRated"),
        PartySize = ReadInt(reader, "party_size"),
    };

    /// <summary>
    /// Rounds with Money.Round2 and prints in invariant culture without trailing zeros: a rounded
    /// 7.50 is written "7.5" and 3.00 is written "3".
    /// </summary>
    internal static string Text(decimal value) => Money.Round2(value).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads any stored type through its invariant string form, so integers stored as text still
    /// parse. NULL, non-numeric text and values with a non-zero fraction such as "12.5" give 0,
    /// while "12.0" gives 12. GetOrdinal throws for a column the result lacks.
    /// </summary>
    internal static int ReadInt(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        if (reader.IsDBNull(ordinal))
            return 0;
        return int.TryParse(Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Same string route as ReadInt with NumberStyles.Any, so thousands separators parse:
    /// "1,234.50" gives 1234.50. NULL or unparsable text gives 0.
    /// </summary>
    internal static decimal ReadDec(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        if (reader.IsDBNull(ordinal))
            return 0;
        return decimal.TryParse(Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// NULL becomes ""; numbers become invariant text, so a stored 2.5 reads as "2.5".
    /// </summary>
    internal static string ReadString(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal)
            ? ""
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>Today's rows of tb_errors, newest first.</summary>
    public Task<List<SystemErrorRow>> GetTodayErrorsAsync(CancellationToken cancellationToken = default)
    {
        // The lower bound is today's local midnight, in the same "yyyy-MM-dd HH:mm:ss" form
        // AddErrorAsync writes, so the text comparison follows time order. A row created at 08:15
        // today sorts after it; one from yesterday evening sorts before it.
        var from = DateTime.Today.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture);
        return _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // A NULL read column counts as unread and is returned as 0.
            cmd.CommandText = "SELECT id, error, created, IFNULL(read,0) AS read FROM tb_errors WHERE created >= @from ORDER BY id DESC";
            cmd.Parameters.AddWithValue("@from", from);
            using var reader = cmd.ExecuteReader();
            var list = new List<SystemErrorRow>();
            while (reader.Read())
                list.Add(new SystemErrorRow
                {
                    Id = reader.GetInt32(0),
                    Error = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Created = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Read = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture),
                });
            return list;
        }, cancellationToken);
    }

    /// <summary>Count of today's unread errors.</summary>
    public Task<int> GetUnreadErrorCountAsync(CancellationToken cancellationToken = default)
    {
        // Only today's rows count; unread errors from earlier days are left out.
        var from = DateTime.Today.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture);
        return _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM tb_errors WHERE created >= @from AND IFNULL(read,0) = 0";
            cmd.Parameters.AddWithValue("@from", from);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }, cancellationToken);
    }

    /// <summary>Insert a new unread tb_errors row stamped with the current time.</summary>
    public Task AddErrorAsync(string error, CancellationToken cancellationToken = default)
    {
        // Local time, taken before the database call, in the form the two queries above compare
        // against.
        var created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO tb_errors(error, created, read) VALUES(@error,@created,0)";
            cmd.Parameters.AddWithValue("@error", error ?? "");
            cmd.Parameters.AddWithValue("@created", created);
            cmd.ExecuteNonQuery();
        }, cancellationToken);
    }

    /// <summary>Mark every error as read.</summary>
    public Task MarkErrorsReadAsync(CancellationToken cancellationToken = default)
    {
        return _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Applies to every row with a positive id, not just today's.
            cmd.CommandText = "UPDATE tb_errors SET read = 1 WHERE id > 0";
            cmd.ExecuteNonQuery();
        }, cancellationToken);
    }

    /// <summary>Persist a held sale with its cart as a JSON payload.
    /// Returns the generated id.</summary>
    public Task<int> AddHeldSaleAsync(HeldSale held, CancellationToken cancellationToken = default)
    {
        // Serialized before the database call, so a serialization failure throws before anything
        // is written.
        var payload = System.Text.Json.JsonSerializer.Serialize(held.Cart);
        return _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Both statements run as one command. The INSERT returns no rows, so ExecuteScalar
            // yields the new id from the trailing SELECT.
            cmd.CommandText = """
                INSERT INTO tb_held_sales(created, item_count, total, payload)
                VALUES(@created, @count, @total, @payload);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("@created", held.Created);
            cmd.Parameters.AddWithValue("@count", held.ItemCount);
            // Stored as invariant text; GetHeldSalesAsync parses it back with decimal.TryParse.
            cmd.Parameters.AddWithValue("@total", held.Total.ToString(CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@payload", payload);
            var newId = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            held.Id = newId;
            return newId;
        }, cancellationToken);
    }

    /// <summary>Every held sale, newest first.</summary>
    public Task<List<HeldSale>> GetHeldSalesAsync(CancellationToken cancellationToken = default)
    {
        return _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id, created, item_count, total, payload FROM tb_held_sales ORDER BY id DESC";
            using var reader = cmd.ExecuteReader();
            var list = new List<HeldSale>();
            while (reader.Read())
            {
                HeldCart cart;
                // A payload that is not valid JSON for HeldCart is logged and replaced by an empty
                // cart, so one bad row does not stop the list from loading.
                try
                {
                    // A NULL payload is read as "{}", and a JSON null becomes a new HeldCart, so
                    // Cart is never null.
                    cart = System.Text.Json.JsonSerializer.Deserialize<HeldCart>(reader.IsDBNull(4) ? "{}" : reader.GetString(4)) ?? new HeldCart();
                }
                catch (System.Text.Json.JsonException ex)
                {
                    AppLog.Warn($"[Hold] payload id={reader.GetInt32(0)} unreadable: {ex.Message}");
                    cart = new HeldCart();
                }
                // Total is parsed from the column's text form, and anything unparsable becomes 0.
                // NULL created and item_count become "" and 0.
                list.Add(new HeldSale
                {
                    Id = reader.GetInt32(0),
                    Created = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    ItemCount = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    Total = decimal.TryParse(reader.IsDBNull(3) ? "0" : reader.GetValue(3).ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var t) ? t : 0m,
                    Cart = cart,
                });
            }
            return list;
        }, cancellationToken);
    }

    /// <summary>Delete one held sale.</summary>
    public Task DeleteHeldSaleAsync(int id, CancellationToken cancellationToken = default)
    {
        return _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM tb_held_sales WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }, cancellationToken);
    }

    /// <summary>Replace the regular rows with count fresh tables named from
    /// startFrom, then realign the split rows after the last table number.</summary>
    public async Task SyncTablesAsync(int count, int startFrom, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            // Split rows first take their hold names. Then every row with split 0 or NULL is
            // deleted along with its orderId link; tb_orders itself is untouched.
            ParkSplitNames(conn, tx);
            using (var del = Command(conn, tx, "DELETE FROM tb_tables WHERE IFNULL(split,0) = 0"))
                del.ExecuteNonQuery();
            for (var i = 0; i < count; i++)
            {
                // Ids start at 1 and names at startFrom: count 3 with startFrom 5 gives ids 1, 2
                // and 3 named Table5, Table6 and Table7. Each is free, with a display name from
                // DisplayNameHelper.
                var name = "Table" + (startFrom + i).ToString(CultureInfo.InvariantCulture);
                using var ins = Command(conn, tx, """
                    INSERT INTO tb_tables(id, name, orderId, groupId, tabId, status, guestCount, adultCount, childCount, bookingTime, displayName, last_modified, split)
                    VALUES(@id,@name,0,0,0,0,0,0,0,'',@displayName,1610156476,0)
                    """);
                ins.Parameters.AddWithValue("@id", i + 1);
                ins.Parameters.AddWithValue("@name", name);
                ins.Parameters.AddWithValue("@displayName", DisplayNameHelper.FromTableName(name));
                ins.ExecuteNonQuery();
            }
            // The split rows are then renumbered to follow the end number SplitTables.EndNumber
            // gives for startFrom and count.
            RealignSplits(conn, tx, SplitTables.EndNumber(startFrom, count));
            return count;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Realign the split rows after the highest regular table number;
    /// does nothing when no regular table carries a number.</summary>
    public async Task EnsureSplitTablesAsync(CancellationToken cancellationToken = default)
    {
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            // The names are read inside the same transaction as the renumbering. Split names are
            // not parked first here; RealignSplits overwrites them in place.
            var endNumber = SplitTables.MaxTableNo(ReadRegularNames(conn, tx));
            if (endNumber <= 0)
                return 0;
            RealignSplits(conn, tx, endNumber);
            return 3;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>JSON array of every regular tb_tables row joined to its order.</summary>
    public Task<string> ExportTablesJsonAsync(CancellationToken cancellationToken = default)
        => ExportQueryJsonAsync("""
            SELECT
                a.id as id,
                a.name as name,
                a.orderId as orderId,
                a.tabId as zoneId,
                a.status as status,
                a.guestCount as guestCount,
                a.adultCount as adultCount,
                a.childCount as childCount,
                a.bookingTime as bookingTime,
                a.groupId as groupId,
                IFNULL(a.displayName,'') displayName,
                IFNULL(b.items,'') orderItems,
                IFNULL(b.amountDis,0) amountDis,
                IFNULL(b.amountDue,0) amountDue,
                IFNULL(b.amountDueGroup,0) amountDueGroup,
                IFNULL(b.amountSubtotal,0) amountSubtotal,
                IFNULL(b.amountTax,0) amountTax,
                IFNULL(b.amountServiceCharge,0) amountServiceCharge,
                IFNULL(b.status, 0) orderStatus,
                IFNULL(b.takeout, 0) takeout,
                IFNULL(b.delivery, 0) delivery,
                IFNULL(b.disType, '0') disType,
                IFNULL(b.disValue, '') disValue,
                IFNULL(b.disBarcode, '') disBarcode,
                IFNULL(b.extraCharge, 0) extraCharge,
                IFNULL(b.dailyId, 0) dailyId,
                IFNULL(b.lastOrderItemLine, 0) lastOrderItemLine,
                IFNULL(b.discountData, '[]') discountData,
                IFNULL(b.hasServiceCharge, 0) hasServiceCharge,
                IFNULL(b.signReceipt, '') signReceipt,
                IFNULL(b.seniorInfo, '') seniorInfo,
                IFNULL(b.zeroRated, 0) zeroRated,
                IFNULL(b.party_size, 0) party_size,
                IFNULL(b.created, '') created
            FROM tb_tables a LEFT JOIN tb_orders b ON a.orderId = b.id
            WHERE IFNULL(a.split,0) = 0
            """, cancellationToken);

    /// <summary>JSON array of the table entries in sqlite_master.</summary>
    public Task<string> ExportSchemaJsonAsync(CancellationToken cancellationToken = default)
        => ExportQueryJsonAsync("SELECT type, name, tbl_name, sql FROM sqlite_master WHERE type='table'", cancellationToken);

    /// <summary>Runs DatabaseService.EnsureDeveloperColumns on the database connection.</summary>
    public Task EnsureDeveloperColumnsAsync(CancellationToken cancellationToken = default)
        => _db.ExecuteAsync(conn => { _db.EnsureDeveloperColumns(); }, cancellationToken);

    /// <summary>
    /// Each row becomes a dictionary keyed by column name, with SQL NULL as JSON null and other
    /// values as SQLite returns them. System.Text.Json writes blobs as base64 strings. When two
    /// columns share a name, the later one wins.
    /// </summary>
    private async Task<string> ExportQueryJsonAsync(string sql, CancellationToken cancellationToken)
        => await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var rows = new List<Dictionary<string, object?>>();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.Ordinal);
                for (var i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            return System.Text.Json.JsonSerializer.Serialize(rows);
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Id/Name/TabId/DisplayName per regular row — the backup migrator
    /// input.</summary>
    public async Task<List<BackupTableRow>> ExportBackupTablesAsync(CancellationToken cancellationToken = default)
        => await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // Skips ids of 0 or below and split rows, in id order. NULL name and displayName
            // become "", and a NULL tabId becomes 0.
            cmd.CommandText = "SELECT id, name, tabId, IFNULL(displayName,'') displayName\n" +
                "FROM tb_tables WHERE id > 0 AND IFNULL(split,0) = 0 ORDER BY id";
            var rows = new List<BackupTableRow>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                rows.Add(new BackupTableRow
                {
                    Id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                    Name = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    TabId = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture),
                    DisplayName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                });
            return rows;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Wholesale replace of the regular rows only: the split rows are
    /// parked across the wipe and realigned after the highest backup table
    /// number. Duplicate names fall back to "Table" + id.</summary>
    public async Task MigrateBackupTablesAsync(IReadOnlyList<BackupTableRow> tables, CancellationToken cancellationToken = default)
        => await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            // Same park-and-delete start as SyncTablesAsync, so only rows with split 0 or NULL are
            // replaced.
            ParkSplitNames(conn, tx);
            using (var del = Command(conn, tx, "DELETE FROM tb_tables WHERE IFNULL(split,0) = 0"))
                del.ExecuteNonQuery();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // Rows with an id of 0 or less, or an id SplitTables.IsId reserves for split rows, are
            // skipped.
            foreach (var t in tables.Where(t => t.Id > 0 && !SplitTables.IsId(t.Id)))
            {
                // A blank name becomes "Table" plus the id; other names are trimmed. Names compare
                // ordinally, so "Bar" and "bar" differ. If ids 4 and 9 both carry "Bar", id 4
                // keeps it and id 9 is stored as "Table9".
                var name = string.IsNullOrWhiteSpace(t.Name) ? "Table" + t.Id : t.Name.Trim();
                if (!taken.Add(name))
                {
                    name = "Table" + t.Id.ToString(CultureInfo.InvariantCulture);
                    taken.Add(name);
                }
                using var ins = Command(conn, tx, """
                    INSERT INTO tb_tables(id, name, orderId, groupId, tabId, status, guestCount, adultCount, childCount, bookingTime, displayName, last_modified)
                    VALUES(@id,@name,0,0,@tabId,0,0,0,0,'',@displayName,1610156476)
                    """);
                ins.Parameters.AddWithValue("@id", t.Id);
                ins.Parameters.AddWithValue("@name", name);
                ins.Parameters.AddWithValue("@tabId", t.TabId);
                ins.Parameters.AddWithValue("@displayName", t.DisplayName ?? "");
                ins.ExecuteNonQuery();
            }
            // The seed is the highest table number among the backup names as given, before any
            // duplicate renaming. No numbered name means the split rows are not renumbered.
            var seed = SplitTables.MaxTableNo(
                tables.Where(t => t.Id > 0 && !SplitTables.IsId(t.Id)).Select(t => t.Name));
            if (seed > 0) RealignSplits(conn, tx, seed);
            return tables.Count;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>DELETE tb_orders created in [begin, end) — returns rows deleted.</summary>
    public async Task<int> DeleteOrdersRangeAsync(string begin, string end, CancellationToken cancellationToken = default)
        => await _db.ExecuteAsync(conn =>
        {
            // The bounds compare as text against created, so they must use the same "yyyy-MM-dd
            // HH:mm:ss" form. A row created exactly at begin is deleted and one exactly at end is
            // kept. Tables and tickets still naming a deleted order are not changed.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM tb_orders WHERE created >= @begin AND created < @end";
            cmd.Parameters.AddWithValue("@begin", begin);
            cmd.Parameters.AddWithValue("@end", end);
            return cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Renames each split slot's row to SplitTables.HoldName for that index; a slot with no row
    /// updates nothing.
    /// </summary>
    private static void ParkSplitNames(SqliteConnection conn, SqliteTransaction? tx)
    {
        for (var i = 0; i < SplitTables.Ids.Length; i++)
        {
            using var cmd = Command(conn, tx, "UPDATE tb_tables SET name = @name WHERE id = @id");
            cmd.Parameters.AddWithValue("@name", SplitTables.HoldName(i));
            cmd.Parameters.AddWithValue("@id", SplitTables.Ids[i]);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Names of rows with split 0 or NULL and a positive id; a NULL name is returned as "".
    /// </summary>
    private static List<string> ReadRegularNames(SqliteConnection conn, SqliteTransaction? tx)
    {
        using var cmd = Command(conn, tx, "SELECT name FROM tb_tables WHERE IFNULL(split,0) = 0 AND id > 0");
        using var reader = cmd.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.IsDBNull(0) ? "" : reader.GetString(0));
        return names;
    }

    /// <summary>
    /// Gives split slot i the internal name numbered endNumber + 1 + i and that slot's display
    /// name. With endNumber 20, slot 0 is numbered 21 and slot 1 is numbered 22.
    /// </summary>
    private static void RealignSplits(SqliteConnection conn, SqliteTransaction? tx, int endNumber)
    {
        for (var i = 0; i < SplitTables.Ids.Length; i++)
        {
            var internalName = SplitTables.InternalName(endNumber + 1 + i);
            var disp = SplitTables.DisplayName(i);
            using var exists = Command(conn, tx, "SELECT COUNT(1) FROM tb_tables WHERE id = @id");
            exists.Parameters.AddWithValue("@id", SplitTables.Ids[i]);
            // An existing row keeps its order link, counts and split origin; only name,
            // displayName and split = 1 change. A missing row is inserted free, with split 1 and
            // an empty split origin.
            if (Convert.ToInt32(exists.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
            {
                using var upd = Command(conn, tx, """
                    UPDATE tb_tables SET name = @name, displayName = @displayName, split = 1
                    WHERE id = @id
                    """);
                upd.Parameters.AddWithValue("@name", internalName);
                upd.Parameters.AddWithValue("@displayName", disp);
                upd.Parameters.AddWithValue("@id", SplitTables.Ids[i]);
                upd.ExecuteNonQuery();
            }
            else
            {
                using var ins = Command(conn, tx, "INSERT INTO tb_tables(id, name, orderId, groupId, tabId, status, guestCount, adultCount, childCount, bookingTime, displayName, last_modified, split, splitFromTable, splitFromOrder, splitFromName)\nVALUES(@id,@name,0,0,0,0,0,0,0,'',@displayName,1610156476,1,0,0,'')");
                ins.Parameters.AddWithValue("@id", SplitTables.Ids[i]);
                ins.Parameters.AddWithValue("@name", internalName);
                ins.Parameters.AddWithValue("@displayName", disp);
                ins.ExecuteNonQuery();
            }
        }
    }

}
