using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Sale upload and recovery (v2), and the cancel reports. The app keeps every sale locally first
/// and uploads it with sale2, or later in batches with sync2; the server id it gets back marks the
/// local row synced. /v2/Sales/all gives every sale back for a device restore; /v2/Sales/day and
/// /v2/Sales/ids serve the sales list's day upload, download and check.
/// </summary>
public static class SaleEndpoints
{
    public static void MapSaleEndpoints(this WebApplication app)
    {
        app.MapPost("/v2/Sales/sale2", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!LocalDataJson.TryParse(form.Get("p_sale"), out var saleNode) || saleNode is not JsonObject sale)
                return Reply.Fail("p_sale must be a sale object");
            var saleError = SaleError(sale);
            if (saleError != null)
                return Reply.Fail(saleError);
            var cashupError = CashupEndpoints.ReadCashup(form.Get("p_cashup"), required: false, out var cashup);
            if (cashupError != null)
                return Reply.Fail(cashupError);
            var extras = new JsonObject();
            foreach (var (field, name) in new[] { ("p_order", "order"), ("p_purchase_event", "purchase_event"), ("p_points_logs", "points_logs") })
            {
                if (!LocalDataJson.TryParse(form.Get(field), out var extra))
                    return Reply.Fail(field + " is not valid JSON");
                extras[name] = extra;
            }

            lock (store.Gate)
            {
                var (saleId, isNew) = store.AddSale(sale);
                if (isNew)
                    store.SaleExtras[saleId] = extras;
                if (cashup != null)
                    store.Cashups[LocalDataJson.Text(cashup["day"])] = cashup;
                return Reply.Ok(new JsonObject { ["sale_id"] = saleId });
            }
        });

        app.MapPost("/v2/Sales/sync2", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!LocalDataJson.TryParse(form.Get("p_sales"), out var salesNode) || salesNode is not JsonArray sales)
                return Reply.Fail("p_sales must be an array of sales");
            // Checked before storing any, so a bad batch leaves nothing half uploaded.
            for (var i = 0; i < sales.Count; i++)
            {
                var error = sales[i] is JsonObject one ? SaleError(one) : "not a sale object";
                if (error != null)
                    return Reply.Fail($"p_sales[{i}]: {error}");
            }

            var mappings = new JsonArray();
            lock (store.Gate)
            {
                foreach (var sale in sales.Select(s => s!.AsObject()))
                {
                    var (saleId, _) = store.AddSale(sale);
                    mappings.Add(new JsonObject { ["id"] = LocalDataJson.Int(sale["id"]), ["sale_id"] = saleId });
                }
            }
            return Reply.Ok(mappings, mappings.Count);
        });

        app.MapPut("/v2/Sales/status", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!LocalDataJson.TryParse(form.Get("p_sale_ids"), out var idsNode) || idsNode is not JsonArray idArray)
                return Reply.Fail("p_sale_ids must be an array of sale ids");
            var cashupError = CashupEndpoints.ReadCashup(form.Get("p_cashup"), required: false, out var cashup);
            if (cashupError != null)
                return Reply.Fail(cashupError);
            var ids = idArray.Select(LocalDataJson.Int).ToList();

            lock (store.Gate)
            {
                // All ids are checked first, so an unknown one cancels nothing.
                var unknown = ids.Where(id => !store.Sales.ContainsKey(id)).ToList();
                if (unknown.Count > 0)
                    return Reply.Fail("Unknown sale id: " + string.Join(",", unknown));
                foreach (var id in ids)
                    store.Sales[id]["status"] = CancelledStatus;
                if (cashup != null)
                    store.Cashups[LocalDataJson.Text(cashup["day"])] = cashup;
                return Reply.Ok(null, ids.Count);
            }
        });

        app.MapGet("/v2/Sales/all", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
            {
                var rows = new JsonArray(store.Sales.Values.Select(s => (JsonNode)ToRecoveryRow(s)).ToArray());
                return Reply.Ok(rows, rows.Count);
            }
        });

        // The sales list's day tools: one business day replaced from the POS, read back by days,
        // and single sales read back by id.
        app.MapPost("/v2/Sales/day", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var day = form.Get("p_day").Trim();
            if (!LocalDataJson.IsDay(day))
                return Reply.Fail("p_day must be yyyy-MM-dd");
            if (!LocalDataJson.TryParse(form.Get("p_sales"), out var salesNode) || salesNode is not JsonArray sales)
                return Reply.Fail("p_sales must be an array of sales");
            for (var i = 0; i < sales.Count; i++)
            {
                var error = sales[i] is JsonObject one ? SaleError(one) : "not a sale object";
                if (error != null)
                    return Reply.Fail($"p_sales[{i}]: {error}");
            }

            lock (store.Gate)
            {
                var mappings = new JsonArray(store.ReplaceDay(day, sales.Select(s => s!.AsObject()))
                    .Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["sale_id"] = m.SaleId }).ToArray());
                return Reply.Ok(mappings, mappings.Count);
            }
        });

        app.MapGet("/v2/Sales/day", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var begin = context.Request.Query["p_begin"].ToString();
            var end = context.Request.Query["p_end"].ToString();
            if (!LocalDataJson.IsDay(begin) || !LocalDataJson.IsDay(end))
                return Reply.Fail("p_begin and p_end must be yyyy-MM-dd");
            lock (store.Gate)
            {
                var rows = new JsonArray(store.Sales.Values.Where(s => store.InDays(s, begin, end))
                    .Select(s => (JsonNode)ToRecoveryRow(s)).ToArray());
                return Reply.Ok(rows, rows.Count);
            }
        });

        app.MapGet("/v2/Sales/ids", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var ids = context.Request.Query["p_ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).ToList();
            if (ids.Count == 0 || ids.Contains(0))
                return Reply.Fail("p_ids must be sale ids separated by commas");
            lock (store.Gate)
            {
                var rows = new JsonArray(ids.Where(store.Sales.ContainsKey)
                    .Select(id => (JsonNode)ToRecoveryRow(store.Sales[id])).ToArray());
                return Reply.Ok(rows, rows.Count);
            }
        });

        app.MapPost("/Sales/sales_cancel", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!int.TryParse(form.Get("p_person_id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var personId))
                return Reply.Fail("p_person_id must be a number");
            if (!decimal.TryParse(form.Get("p_amount_due"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amountDue))
                return Reply.Fail("p_amount_due must be a number");
            if (!LocalDataJson.TryParse(form.Get("p_items"), out var items) || items is not JsonArray)
                return Reply.Fail("p_items must be an array of order lines");
            lock (store.Gate)
                store.SaleCancels.Add(new JsonObject
                {
                    ["kind"] = "cancel",
                    ["person_id"] = personId,
                    ["name"] = form.Get("p_name"),
                    ["reason"] = form.Get("p_reason"),
                    ["amount_due"] = amountDue,
                    ["items"] = items,
                    ["created"] = Now(),
                });
            return Reply.Ok();
        });

        app.MapPost("/Sales/sales_partial_cancel", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (string.IsNullOrWhiteSpace(form.Get("p_text")))
                return Reply.Fail("p_text is required");
            lock (store.Gate)
                store.SaleCancels.Add(new JsonObject
                {
                    ["kind"] = "partial",
                    ["text"] = form.Get("p_text"),
                    ["created"] = Now(),
                });
            return Reply.Ok();
        });
    }

    /// <summary>PosSale.Status of a cancelled sale.</summary>
    private const int CancelledStatus = 2;

    /// <summary>
    /// A sale must carry its local id and creation time: together they tell a retried upload from
    /// a new sale, and the local id is what the app matches the server id back to.
    /// </summary>
    private static string? SaleError(JsonObject sale)
    {
        if (LocalDataJson.Int(sale["id"]) <= 0)
            return "the sale has no local id";
        if (string.IsNullOrWhiteSpace(LocalDataJson.Text(sale["created"])))
            return "the sale has no created time";
        return null;
    }

    /// <summary>
    /// A stored sale in the row shape the app's recovery (MapRecoveredSale) reads: database column
    /// names, not PosSale's. einvoiceRequested goes out as 0/1 because the app reads it as a number.
    /// </summary>
    private static JsonObject ToRecoveryRow(JsonObject sale)
    {
        JsonNode? Copy(string name) => sale[name]?.DeepClone();
        decimal Dec(string name) => LocalDataJson.Dec(sale[name]);
        int Int(string name) => LocalDataJson.Int(sale[name]);
        string Text(string name) => LocalDataJson.Text(sale[name]);

        return new JsonObject
        {
            ["sale_id"] = Int("sale_id"),
            ["refName"] = Text("refName"),
            ["amount_due"] = Dec("amountDue"),
            ["roundedDue"] = Dec("roundedDue"),
            ["discount"] = Dec("amountDis"),
            ["payment_amount"] = Dec("amountTendered"),
            ["subtotal"] = Dec("amountSubtotal"),
            ["tax"] = Dec("amountTax"),
            ["serviceCharge"] = Dec("amountServiceCharge"),
            ["amountVoucher"] = Dec("amountVoucher"),
            ["cash_refund"] = Dec("changeDue"),
            ["extra_charge"] = Dec("extraCharge"),
            ["items"] = Copy("items") ?? new JsonArray(),
            ["payment_type"] = Text("type"),
            ["service_type"] = Text("serviceType"),
            ["sale_time"] = Text("created"),
            ["sale_status"] = Int("status"),
            ["disBarcode"] = Text("disBarcode"),
            ["discountData"] = Copy("discountData") ?? new JsonArray(),
            ["staff_person_id"] = Int("sellerPersonId"),
            ["sequence"] = Int("sequence"),
            ["party_size"] = Int("party_size"),
            ["taxData"] = Text("taxData"),
            ["transactionId"] = Text("transactionId"),
            ["einvoiceNumber"] = Text("einvoiceNumber"),
            ["einvoiceUuid"] = Text("einvoiceUuid"),
            ["einvoiceQr"] = Text("einvoiceQr"),
            ["einvoiceRequested"] = Int("einvoiceRequested") != 0 ? 1 : 0,
            ["einvoiceSubmittedAt"] = Text("einvoiceSubmittedAt"),
            ["einvoiceFailReason"] = Text("einvoiceFailReason"),
        };
    }

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
