using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Data the POS keeps on the device and hands to the server: the device backup for moving to a
/// new machine (/Migration/storage), each table's amount due for the cloud view (/TablesStatus),
/// and the developer exports of the local tables and schema.
/// </summary>
public static class LocalDataEndpoints
{
    public static void MapLocalDataEndpoints(this WebApplication app)
    {
        app.MapPost("/Migration/storage", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var storage = new JsonObject();
            foreach (var (key, value) in form)
                if (key.StartsWith("p_", StringComparison.Ordinal) && key.Length > 2)
                    storage[key[2..]] = value;
            if (storage.Count == 0)
                return Reply.Fail("Nothing to store");
            // The app reads "tables" back as a list of table rows, so a broken list is refused now
            // rather than failing the restore later.
            if (!LocalDataJson.TryParse(LocalDataJson.Text(storage["tables"]), out var tables) || tables is not (null or JsonArray))
                return Reply.Fail("p_tables must be an array of tables");
            lock (store.Gate)
                store.Storage = storage;
            return Reply.Ok();
        });

        app.MapGet("/Migration/storage", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return store.Storage == null ? Reply.Fail("No backup stored") : Reply.Ok(store.Storage.DeepClone());
        });

        app.MapPost("/TablesStatus", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var row = TableStatus(form.Get("p_table_id"), form.Get("p_amount_due"));
            if (row == null)
                return Reply.Fail("p_table_id must be a table id and p_amount_due a number");
            lock (store.Gate)
                store.TableStatuses[(int)row["table_id"]!] = row;
            return Reply.Ok();
        });

        app.MapPost("/TablesStatus/sync", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!LocalDataJson.TryParse(form.Get("p_data"), out var data) || data is not JsonArray list)
                return Reply.Fail("p_data must be an array of table statuses");
            var rows = new List<JsonObject>();
            foreach (var item in list)
            {
                var row = item is JsonObject obj
                    ? TableStatus(LocalDataJson.Text(obj["p_table_id"]), LocalDataJson.Text(obj["p_amount_due"]))
                    : null;
                if (row == null)
                    return Reply.Fail("Each row needs p_table_id and a numeric p_amount_due");
                rows.Add(row);
            }
            // The app sends its whole floor, so tables it no longer has are dropped.
            lock (store.Gate)
            {
                store.TableStatuses.Clear();
                foreach (var row in rows)
                    store.TableStatuses[(int)row["table_id"]!] = row;
            }
            return Reply.Ok(null, rows.Count);
        });

        app.MapGet("/TablesStatus", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(new JsonArray(store.TableStatuses.Values.Select(r => r.DeepClone()).ToArray()),
                    store.TableStatuses.Count);
        });

        app.MapPost("/Exports/items", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var export = Export(form.Get("p_items"));
            if (export == null)
                return Reply.Fail("p_items must be a JSON array of rows");
            lock (store.Gate)
                store.ExportedItems = export;
            return Reply.Ok();
        });

        app.MapPost("/Verify/schema", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var export = Export(form.Get("p_data"));
            if (export == null)
                return Reply.Fail("p_data must be a JSON array of rows");
            lock (store.Gate)
                store.VerifiedSchema = export;
            return Reply.Ok();
        });
    }

    /// <summary>A table status row, or null when the id is not a positive number or the amount is not a number.</summary>
    private static JsonObject? TableStatus(string tableId, string amountDue)
    {
        if (!int.TryParse(tableId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id <= 0)
            return null;
        if (!decimal.TryParse(amountDue, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            return null;
        return new JsonObject { ["table_id"] = id, ["amount_due"] = amount, ["updated"] = Now() };
    }

    /// <summary>The app exports query results as a JSON array of rows; kept with the time it came.</summary>
    private static JsonObject? Export(string text)
    {
        if (!LocalDataJson.TryParse(text, out var rows) || rows is not JsonArray)
            return null;
        return new JsonObject { ["rows"] = rows, ["created"] = Now() };
    }

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
