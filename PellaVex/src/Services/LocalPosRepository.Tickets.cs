/*
 * Gives one read, insert, update, delete and save path for the ticket kinds, choosing the table
 * and SQL by the kind string. "outstanding", "delivery", "queue" and "preorder" each have their
 * own table, and any other string falls to tb_takeouts. Reads join each ticket to tb_orders and
 * map columns by name, so the queries alias columns to shared names: for a pre-order, customerName
 * reads as contactName, customerPhone as phone and memo as storedAt. Writes bind one superset of
 * parameters and each statement uses the ones it names. SaveTicketOrderAsync writes the order and
 * the ticket row in one transaction.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Generic ticket CRUD across the ticket kinds: takeout, outstanding,
/// delivery, queue and preorder. Takeout reads through the PosTakeout
/// queries above; the other kinds use their own tables.
/// </summary>
public sealed partial class LocalPosRepository
{
    /// <summary>All tickets of one kind, joined to their order (empty order
    /// body when orderId = 0). Mirrors GetTakeoutsAsync's LEFT JOIN.</summary>
    public async Task<List<PosTicket>> GetTicketsAsync(string kind, CancellationToken cancellationToken = default)
    {
        // Any kind string not matched below, "takeout" included, returns the takeout list. Every
        // branch drops ticket rows whose status is 5, and the aliases here are the names
        // MapTicketJoin looks up.
        return kind switch
        {
            "outstanding" => await QueryTicketsAsync("""
                SELECT a.id AS ticketId, a.name, a.orderId, a.status,
                       IFNULL(a.phone,'') phone,
                       IFNULL(a.contactName,'') contactName,
                       IFNULL(a.sourceTableId,0) sourceTableId,
                       IFNULL(a.sourceTableName,'') sourceTableName,
                       IFNULL(a.storedAt,'') storedAt,
                       b.*
                FROM tb_outstanding a
                LEFT JOIN tb_orders b ON a.orderId = b.id
                WHERE a.status <> 5
                ORDER BY a.storedAt DESC, a.id DESC
                """, "outstanding", cancellationToken).ConfigureAwait(false),
            "delivery" => await QueryTicketsAsync("""
                SELECT a.id AS ticketId, a.name, a.orderId, a.status,
                       IFNULL(a.deliveryType,'inhouse') deliveryType,
                       IFNULL(a.externalOrderId,'') externalOrderId,
                       IFNULL(a.orderSn,0) orderSn,
                       b.*
                FROM tb_deliveries a
                LEFT JOIN tb_orders b ON a.orderId = b.id
                WHERE a.status <> 5
                ORDER BY a.id
                """, "delivery", cancellationToken).ConfigureAwait(false),
            "queue" => await QueryTicketsAsync("""
                SELECT a.id AS ticketId, a.name, a.orderId, a.status, b.*
                FROM tb_pre_orders a
                LEFT JOIN tb_orders b ON a.orderId = b.id
                WHERE a.status <> 5
                ORDER BY a.id
                """, "queue", cancellationToken).ConfigureAwait(false),
            "preorder" => await QueryTicketsAsync("""
                SELECT a.id AS ticketId, a.name, a.orderId, a.status,
                       IFNULL(a.customerName,'') contactName,
                       IFNULL(a.customerPhone,'') phone,
                       IFNULL(a.memo,'') storedAt,
                       b.*
                FROM tb_online_pre_orders a
                LEFT JOIN tb_orders b ON a.orderId = b.id
                WHERE a.status <> 5
                ORDER BY a.id
                """, "preorder", cancellationToken).ConfigureAwait(false),
            _ => await GetTakeoutsAsTicketsAsync(cancellationToken).ConfigureAwait(false),
        };
    }

    /// <summary>Insert a fresh ticket into its kind's table. Sets ticket.Id.</summary>
    public async Task AddTicketAsync(PosTicket ticket, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            // For a pre-order, @contactName, @phone and @storedAt fill customerName, customerPhone
            // and memo, mirroring the aliases the pre-order query reads back. The takeout insert
            // sets only name, orderId and status.
            cmd.CommandText = ticket.Kind switch
            {
                "outstanding" =>
                    "INSERT INTO tb_outstanding(name, orderId, status, sourceTableId, sourceTableName, storedAt, contactName, phone) VALUES(@name,@orderId,@status,@sourceTableId,@sourceTableName,@storedAt,@contactName,@phone)",
                "delivery" =>
                    "INSERT INTO tb_deliveries(name, orderId, status, deliveryType, externalOrderId, orderSn) VALUES(@name,@orderId,@status,@deliveryType,@externalOrderId,@orderSn)",
                "queue" =>
                    "INSERT INTO tb_pre_orders(name, orderId, status) VALUES(@name,@orderId,@status)",
                "preorder" =>
                    "INSERT INTO tb_online_pre_orders(name, orderId, status, customerName, customerPhone, memo) VALUES(@name,@orderId,@status,@contactName,@phone,@storedAt)",
                _ =>
                    "INSERT INTO tb_takeouts(name, orderId, status) VALUES(@name,@orderId,@status)",
            };
            // Binds every ticket field; each INSERT text uses only the parameters it names.
            BindTicketInsert(cmd, ticket);
            cmd.ExecuteNonQuery();
            using var idCmd = conn.CreateCommand();
            idCmd.CommandText = "SELECT last_insert_rowid()";
            // last_insert_rowid is read on the same connection right after the insert. Id must be
            // set before WritePreOrderSn, which finds the new row by it. The lambda's return value
            // is not passed to the caller, who reads ticket.Id instead.
            ticket.Id = Convert.ToInt32(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (ticket.Kind == "preorder")
                WritePreOrderSn(conn, ticket);
            return ticket.Id;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Persist the ticket header and its per-kind extras.</summary>
    public async Task UpdateTicketAsync(PosTicket ticket, CancellationToken cancellationToken = default)
    {
        // Runs without a transaction. SaveTicketOrderAsync writes the same statements through
        // UpdateTicketRow inside its own transaction.
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = ticket.Kind switch
            {
                "outstanding" => """
                    UPDATE tb_outstanding SET orderId=@orderId, status=@status, name=@name,
                        sourceTableId=@sourceTableId, sourceTableName=@sourceTableName, storedAt=@storedAt,
                        contactName=@contactName, phone=@phone WHERE id=@id
                    """,
                "delivery" => """
                    UPDATE tb_deliveries SET orderId=@orderId, status=@status, name=@name,
                        deliveryType=@deliveryType, externalOrderId=@externalOrderId, orderSn=@orderSn WHERE id=@id
                    """,
                "queue" => "UPDATE tb_pre_orders SET orderId=@orderId, status=@status, name=@name WHERE id=@id",
                "preorder" => """
                    UPDATE tb_online_pre_orders SET orderId=@orderId, status=@status, name=@name,
                        customerName=@contactName, customerPhone=@phone, memo=@storedAt WHERE id=@id
                    """,
                _ => """
                    UPDATE tb_takeouts SET orderId=@orderId, status=@status, name=@name,
                        externalOrderId=@externalOrderId, orderSn=@orderSn, phone=@phone
                    WHERE id=@id
                    """,
            };
            BindTicketInsert(cmd, ticket);
            // @id is added after BindTicketInsert, which does not bind it. An id matching no row
            // changes nothing and raises no error.
            cmd.Parameters.AddWithValue("@id", ticket.Id);
            cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Hard-delete a ticket row from its kind's table.</summary>
    public async Task DeleteTicketAsync(PosTicket ticket, CancellationToken cancellationToken = default)
    {
        // Removes only the ticket row; the tb_orders row named by its orderId stays.
        await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = ticket.Kind switch
            {
                "outstanding" => "DELETE FROM tb_outstanding WHERE id=@id",
                "delivery" => "DELETE FROM tb_deliveries WHERE id=@id",
                "queue" => "DELETE FROM tb_pre_orders WHERE id=@id",
                "preorder" => "DELETE FROM tb_online_pre_orders WHERE id=@id",
                _ => "DELETE FROM tb_takeouts WHERE id=@id",
            };
            cmd.Parameters.AddWithValue("@id", ticket.Id);
            cmd.ExecuteNonQuery();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Save flow: status 0 if empty (order row untouched), insert a
    /// new order and set status 1 on first save, plain UPDATE thereafter.
    /// Mirrors SaveTakeoutOrderAsync over the kind's table.</summary>
    public async Task SaveTicketOrderAsync(PosTicket ticket, PosOrder order, CancellationToken cancellationToken = default)
    {
        // The order write and the ticket write share tx. The new order id from last_insert_rowid
        // is set on the ticket before its row is written.
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            // An empty cart only sets the ticket's status to 0 and rewrites its row.
            // ticket.OrderId keeps its value, and the tb_orders row is neither changed nor
            // deleted, unlike in SaveTableOrderAsync.
            if (order.Items.Count == 0)
            {
                ticket.Status = 0;
                UpdateTicketRow(conn, tx, ticket);
                return 0;
            }

            // An id of 0 or less marks an order not yet stored. No dailyId is drawn on this path,
            // so order.DailyId is inserted as the caller set it.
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
                // The ticket is linked to the new order and given status 1 before UpdateTicketRow
                // writes it.
                ticket.OrderId = order.Id;
                ticket.Status = 1;
            }
            else
            {
                // created, dailyId, signReceipt, seniorInfo and zeroRated are not in this SET
                // list, so they keep their stored values even though BindOrder binds them.
                using var cmd = Command(conn, tx, """
                    UPDATE tb_orders SET items = @items, amountDis = @amountDis, amountDue = @amountDue, amountDueGroup = @amountDueGroup, amountSubtotal = @amountSubtotal, amountTax = @amountTax, amountServiceCharge = @amountServiceCharge, disValue = @disValue, disType = @disType, takeout = @takeout, delivery = @delivery, status = @status, extraCharge = @extraCharge, groupId = @groupId, disBarcode = @disBarcode, discountData = @discountData, lastOrderItemLine = @lastOrderItemLine, hasServiceCharge = @hasServiceCharge, party_size = @party_size WHERE id = @id
                    """);
                BindOrder(cmd, order);
                cmd.Parameters.AddWithValue("@id", order.Id);
                cmd.ExecuteNonQuery();
                ticket.OrderId = order.Id;
                ticket.Status = 1;
            }
            UpdateTicketRow(conn, tx, ticket);
            return order.Id;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses the takeout query and converts each row with ToTicket. Takeout tickets therefore
    /// carry Kind "takeout" and no contact, source-table, stored-at or delivery-type values.
    /// </summary>
    private async Task<List<PosTicket>> GetTakeoutsAsTicketsAsync(CancellationToken cancellationToken)
    {
        var list = await GetTakeoutsAsync(cancellationToken).ConfigureAwait(false);
        return list.Select(ToTicket).ToList();
    }

    /// <summary>Adapter from a PosTakeout to a takeout-kind PosTicket.</summary>
    public static PosTicket ToTicket(PosTakeout takeout) => new()
    {
        Kind = "takeout",
        Id = takeout.Id,
        Name = takeout.Name,
        OrderId = takeout.OrderId,
        Status = takeout.Status,
        Phone = takeout.Phone,
        ExternalOrderId = takeout.ExternalOrderId,
        OrderSn = takeout.OrderSn,
        Order = takeout.Order,
    };

    /// <summary>
    /// Reverse of ToTicket. Kind, ContactName, the source-table fields, StoredAt and DeliveryType
    /// have no place in PosTakeout and are dropped.
    /// </summary>
    public static PosTakeout ToTakeout(PosTicket ticket) => new()
    {
        Id = ticket.Id,
        Name = ticket.Name,
        OrderId = ticket.OrderId,
        Status = ticket.Status,
        Phone = ticket.Phone,
        ExternalOrderId = ticket.ExternalOrderId,
        OrderSn = ticket.OrderSn,
        Order = ticket.Order,
    };

    /// <summary>
    /// Maps every row of one per-kind query with MapTicketJoin. For pre-orders, a second query on
    /// the same connection then fills in OrderSn.
    /// </summary>
    private async Task<List<PosTicket>> QueryTicketsAsync(string sql, string kind, CancellationToken cancellationToken)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var list = new List<PosTicket>();
            while (reader.Read())
                list.Add(MapTicketJoin(reader, kind));
            // The pre-order query selects no orderSn column, so MapTicketJoin leaves OrderSn unset
            // until this pass.
            if (kind == "preorder")
                ReadPreOrderSn(conn, list);
            return list;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The online order number of a pre-order lives in tb_online_pre_orders.orderSn, which the
    /// pre-order insert and query leave out, so it is written and read by statements of its own.
    /// </summary>
    private static void WritePreOrderSn(SqliteConnection conn, PosTicket ticket)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE tb_online_pre_orders SET orderSn=@orderSn WHERE id=@id";
        cmd.Parameters.AddWithValue("@orderSn", ticket.OrderSn);
        cmd.Parameters.AddWithValue("@id", ticket.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads id and orderSn for every tb_online_pre_orders row, status-5 rows included, and copies
    /// orderSn onto each listed ticket with the same id. Rows with no matching ticket are skipped,
    /// and a NULL orderSn becomes 0. Each row scans the whole list, so the work grows with rows
    /// times tickets.
    /// </summary>
    private static void ReadPreOrderSn(SqliteConnection conn, List<PosTicket> tickets)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, IFNULL(orderSn,0) FROM tb_online_pre_orders";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            foreach (var ticket in tickets.Where(t => t.Id == reader.GetInt32(0)))
                ticket.OrderSn = reader.GetInt32(1);
        }
    }

    private static void BindTicketInsert(SqliteCommand cmd, PosTicket ticket)
    {
        cmd.Parameters.AddWithValue("@name", ticket.Name ?? "");
        cmd.Parameters.AddWithValue("@orderId", ticket.OrderId);
        cmd.Parameters.AddWithValue("@status", ticket.Status);
        cmd.Parameters.AddWithValue("@phone", ticket.Phone ?? "");
        cmd.Parameters.AddWithValue("@contactName", ticket.ContactName ?? "");
        cmd.Parameters.AddWithValue("@sourceTableId", ticket.SourceTableId);
        cmd.Parameters.AddWithValue("@sourceTableName", ticket.SourceTableName ?? "");
        cmd.Parameters.AddWithValue("@storedAt", ticket.StoredAt ?? "");
        cmd.Parameters.AddWithValue("@deliveryType", string.IsNullOrWhiteSpace(ticket.DeliveryType) ? "inhouse" : ticket.DeliveryType);
        cmd.Parameters.AddWithValue("@externalOrderId", ticket.ExternalOrderId ?? "");
        cmd.Parameters.AddWithValue("@orderSn", ticket.OrderSn);
    }

    /// <summary>
    /// Same per-kind statements as UpdateTicketAsync, attached to the caller's transaction through
    /// Command.
    /// </summary>
    private static void UpdateTicketRow(SqliteConnection conn, SqliteTransaction tx, PosTicket ticket)
    {
        using var cmd = Command(conn, tx, ticket.Kind switch
        {
            "outstanding" => "UPDATE tb_outstanding SET orderId=@orderId, status=@status, name=@name, sourceTableId=@sourceTableId, sourceTableName=@sourceTableName, storedAt=@storedAt, contactName=@contactName, phone=@phone WHERE id=@id",
            "delivery" => "UPDATE tb_deliveries SET orderId=@orderId, status=@status, name=@name, deliveryType=@deliveryType, externalOrderId=@externalOrderId, orderSn=@orderSn WHERE id=@id",
            "queue" => "UPDATE tb_pre_orders SET orderId=@orderId, status=@status, name=@name WHERE id=@id",
            "preorder" => "UPDATE tb_online_pre_orders SET orderId=@orderId, status=@status, name=@name, customerName=@contactName, customerPhone=@phone, memo=@storedAt WHERE id=@id",
            _ => "UPDATE tb_takeouts SET orderId=@orderId, status=@status, name=@name, externalOrderId=@externalOrderId, orderSn=@orderSn, phone=@phone WHERE id=@id",
        });
        BindTicketInsert(cmd, ticket);
        cmd.Parameters.AddWithValue("@id", ticket.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Optional columns are looked up by name first, so a kind whose query leaves a column out
    /// leaves that field unset instead of failing in GetOrdinal.
    /// </summary>
    private static PosTicket MapTicketJoin(SqliteDataReader reader, string kind)
    {
        // Id prefers the ticketId alias, since a bare "id" beside b.* names the order's column,
        // and falls back to "id" for a result without the alias. Status comes from TicketStatusOf.
        var ticket = new PosTicket
        {
            Kind = kind,
            Id = HasColumn(reader, "ticketId") ? ReadInt(reader, "ticketId") : ReadInt(reader, "id"),
            Name = ReadString(reader, "name"),
            OrderId = ReadInt(reader, "orderId"),
            Status = TicketStatusOf(reader),
        };
        TryRead(reader, "phone", v => ticket.Phone = v);
        TryRead(reader, "contactName", v => ticket.ContactName = v);
        TryRead(reader, "externalOrderId", v => ticket.ExternalOrderId = v);
        TryRead(reader, "sourceTableName", v => ticket.SourceTableName = v);
        TryRead(reader, "storedAt", v => ticket.StoredAt = v);
        TryRead(reader, "deliveryType", v => ticket.DeliveryType = v);
        // sourceTableId and orderSn go through ReadInt when present, so NULL or non-numeric values
        // become 0.
        if (HasColumn(reader, "sourceTableId"))
            ticket.SourceTableId = ReadInt(reader, "sourceTableId");
        if (HasColumn(reader, "orderSn"))
            ticket.OrderSn = ReadInt(reader, "orderSn");

        // A non-NULL created is taken as proof that the LEFT JOIN found the order. A ticket whose
        // orderId names a deleted order gets the empty order below, the same as orderId 0.
        if (ticket.OrderId > 0 && HasColumn(reader, "created") && !reader.IsDBNull(reader.GetOrdinal("created")))
        {
            ticket.Order = MapOrderRow(reader);
            ticket.Order.Id = ticket.OrderId;
            ticket.Order.RefId = ticket.Id;
            ticket.Order.RefName = ticket.Name;
            // Every kind except outstanding is flagged as takeout, and only delivery as delivery,
            // overriding whatever the stored order row holds.
            ticket.Order.Takeout = kind != "outstanding";
            ticket.Order.Delivery = kind == "delivery";
        }
        else
        {
            // The empty order still carries the ticket's id, name and kind flags, so every
            // returned ticket has a non-null Order.
            ticket.Order = new PosOrder { RefId = ticket.Id, RefName = ticket.Name, Takeout = kind != "outstanding", Delivery = kind == "delivery" };
        }
        return ticket;
    }

    /// <summary>
    /// Linear, case-insensitive scan of the result's column names. MapTicketJoin makes up to ten of
    /// these calls per row.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string name)
    {
        for (var i = 0; i < reader.FieldCount; i++)
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Assigns only when the column exists; a NULL in an existing column is assigned as "" through
    /// ReadString.
    /// </summary>
    private static void TryRead(SqliteDataReader reader, string name, Action<string> assign)
    {
        if (HasColumn(reader, name))
            assign(ReadString(reader, name));
    }
}
