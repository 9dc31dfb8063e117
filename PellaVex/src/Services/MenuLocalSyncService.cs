using System.Globalization;
using Microsoft.Data.Sqlite;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Mirrors the downloaded menu into tb_categories and tb_items in one transaction, replacing
/// what was there, so the local database holds the menu the POS runs with.
/// </summary>
public sealed class MenuLocalSyncService
{
    private readonly DatabaseService _db;

    public MenuLocalSyncService(DatabaseService db)
    {
        _db = db;
    }

    public Task SyncAsync(MenuResource resource, CancellationToken cancellationToken = default) =>
        _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            Run(conn, tx, "DELETE FROM tb_categories");
            foreach (var c in resource.Categories)
            {
                Run(conn, tx, """
                    INSERT OR REPLACE INTO tb_categories(id, name, attr, market, priority, visible_pos_menu, channel)
                    VALUES(@id, @name, @attr, @market, @priority, @visible_pos_menu, @channel)
                    """,
                    ("@id", c.ResolvedId), ("@name", c.Name), ("@attr", c.Attr), ("@market", c.Market),
                    ("@priority", c.Priority), ("@visible_pos_menu", c.VisiblePosMenu), ("@channel", c.Channel));
            }

            Run(conn, tx, "DELETE FROM tb_items");
            foreach (var m in resource.Items)
            {
                Run(conn, tx, """
                    INSERT OR REPLACE INTO tb_items(id, name, price, image, categoryId, options, selections, flavors, "desc",
                        addons, barcode, placeId, stock, displayType, individual, maxAddons, deleted, priority, best, quantity,
                        timeLimit, visible_online_menu, units, reduce, reduceItems, sst, name_kr, name_cn, visible_pos_menu)
                    VALUES(@id, @name, @price, @image, @categoryId, @options, @selections, @flavors, @desc,
                        @addons, @barcode, @placeId, @stock, @displayType, @individual, @maxAddons, @deleted, @priority, @best, @quantity,
                        @timeLimit, @visible_online_menu, @units, @reduce, @reduceItems, @sst, @name_kr, @name_cn, @visible_pos_menu)
                    """,
                    ("@id", m.ResolvedId), ("@name", m.ResolvedName),
                    ("@price", m.ResolvedPrice.ToString("0.##", CultureInfo.InvariantCulture)),
                    ("@image", m.ResolvedImage), ("@categoryId", m.CategoryId), ("@options", m.Options),
                    ("@selections", m.Selections), ("@flavors", m.Flavors), ("@desc", m.Description), ("@addons", m.Addons),
                    ("@barcode", m.ItemNumber), ("@placeId", m.PlaceId), ("@stock", m.OutOfStock == 1 ? 0 : 1),
                    ("@displayType", m.DisplayType), ("@individual", m.Individual), ("@maxAddons", m.MaxAddons),
                    ("@deleted", m.Deleted), ("@priority", m.Priority), ("@best", m.ResolvedBest), ("@quantity", m.Quantity),
                    ("@timeLimit", m.TimeLimit), ("@visible_online_menu", m.VisibleOnlineMenu), ("@units", m.Units),
                    ("@reduce", m.Reduce), ("@reduceItems", m.ReduceItems), ("@sst", m.Sst), ("@name_kr", m.NameKr),
                    ("@name_cn", m.NameCn), ("@visible_pos_menu", m.VisiblePosMenu));
            }
            return true;
        }, cancellationToken);

    private static void Run(SqliteConnection conn, SqliteTransaction tx, string sql, params (string Name, object? Value)[] values)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in values)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
