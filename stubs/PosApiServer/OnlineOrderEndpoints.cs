using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Online orders. QR orders come from the table menus: the POS counts them, takes them in, marks
/// them done or cancelled, reviews the recent ones and bars an address for 48 hours. Pre-orders
/// (delivery or pickup) are taken in all at once, moved through their status, and a rider can be
/// called and cancelled for them. Orders come from seed.json ("qrOrders", "preOrders") or are
/// placed with a plain POST /OnlineOrder or /OnlinePreOrder, as a customer's phone does.
/// </summary>
public static class OnlineOrderEndpoints
{
    public static void MapOnlineOrderEndpoints(this WebApplication app)
    {
        var seeded = app.Services.GetRequiredService<StubStore>();
        lock (seeded.Gate)
        {
            foreach (var order in seeded.Seed["qrOrders"]?.AsArray() ?? [])
                seeded.AddOnlineOrder(seeded.QrOrders, order!.AsObject());
            foreach (var order in seeded.Seed["preOrders"]?.AsArray() ?? [])
                seeded.AddOnlineOrder(seeded.PreOrders, order!.AsObject());
        }

        // ----- QR orders -----

        // The customer's phone carries no POS token; its address is the one the server sees.
        app.MapPost("/OnlineOrder", async (HttpContext context, StubStore store) =>
        {
            var body = await Reply.JsonBodyAsync(context.Request);
            if (LocalDataJson.Int(body["table_no"]) <= 0)
                return Reply.Fail("table_no is required");
            var ip = context.Connection.RemoteIpAddress?.ToString() ?? "";
            lock (store.Gate)
            {
                if (store.IsBlocked(ip))
                    return Reply.Fail("Ordering is blocked for this address");
                body["client_ip"] = ip;
                body["type"] = "qr";
                return Reply.Ok(new JsonObject { ["sn"] = (int)store.AddOnlineOrder(store.QrOrders, body)["sn"]! });
            }
        });

        app.MapGet("/OnlineOrder", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Rows(store, store.QrOrders.Values.Where(o => LocalDataJson.Text(o["state"]) == "new"));
        });

        app.MapGet("/OnlineOrder/count", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(null, store.QrOrders.Values.Count(o => LocalDataJson.Text(o["state"]) == "new"));
        });

        // The last day's QR orders, newest first, whatever became of them.
        app.MapGet("/OnlineOrder/recent", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var since = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            lock (store.Gate)
                return Rows(store, store.QrOrders.Values.Reverse()
                    .Where(o => string.CompareOrdinal(LocalDataJson.Text(o["created"]), since) >= 0));
        });

        app.MapPut("/OnlineOrder/done", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var sns = form.Get("p_sns").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Sn).ToList();
            lock (store.Gate)
            {
                if (sns.Count == 0 || sns.Any(sn => !store.QrOrders.ContainsKey(sn)))
                    return Reply.Fail("p_sns must list known order sns");
                foreach (var sn in sns)
                    store.QrOrders[sn]["state"] = "done";
                return Reply.Ok(null, sns.Count);
            }
        });

        app.MapPut("/OnlineOrder/cancel", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var sn = Sn((await Reply.FormAsync(context.Request)).Get("p_sn"));
            lock (store.Gate)
            {
                if (!store.QrOrders.TryGetValue(sn, out var order))
                    return Reply.Fail("Unknown order");
                order["state"] = "cancelled";
                return Reply.Ok();
            }
        });

        app.MapPut("/OnlineOrder/block_ip", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var ip = (await Reply.FormAsync(context.Request)).Get("p_ip").Trim();
            if (ip == "")
                return Reply.Fail("p_ip is required");
            lock (store.Gate)
                store.BlockedIps[ip] = DateTime.Now.AddHours(48);
            return Reply.Ok();
        });

        // ----- pre-orders -----

        app.MapPost("/OnlinePreOrder", async (HttpContext context, StubStore store) =>
        {
            var body = await Reply.JsonBodyAsync(context.Request);
            if (body["items"] is not JsonArray { Count: > 0 })
                return Reply.Fail("items are required");
            body.TryAdd("type", "preorder");
            body["status"] = "APPLY";
            body["received"] = false;
            lock (store.Gate)
                return Reply.Ok(new JsonObject { ["sn"] = (int)store.AddOnlineOrder(store.PreOrders, body)["sn"]! });
        });

        app.MapGet("/OnlinePreOrder", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Rows(store, Waiting(store));
        });

        app.MapGet("/OnlinePreOrder/count", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(null, Waiting(store).Count());
        });

        // The POS has taken in every pre-order it was shown.
        app.MapPut("/OnlinePreOrder/done", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
            {
                var taken = Waiting(store).ToList();
                foreach (var order in taken)
                    order["received"] = true;
                return Reply.Ok(null, taken.Count);
            }
        });

        app.MapPut("/OnlinePreOrder/cancel", async (HttpContext context, StubStore store) =>
            await PreOrderFormAsync(context, store, (order, _) => { order["status"] = "CANCEL"; return null; }));

        app.MapPut("/OnlinePreOrder/status", async (HttpContext context, StubStore store) =>
            await PreOrderFormAsync(context, store, (order, form) =>
            {
                var status = form.Get("p_status");
                if (status is not ("ORDER" or "COMPLETED"))
                    return "p_status must be ORDER or COMPLETED";
                order["status"] = status;
                return null;
            }));

        // The taken-in pre-orders still open, for the ticket cards.
        app.MapGet("/OnlinePreOrder/load", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Rows(store, store.PreOrders.Values.Where(o =>
                    o["received"]?.GetValue<bool>() == true && LocalDataJson.Text(o["status"]) is not ("CANCEL" or "COMPLETED")));
        });

        app.MapPost("/OnlinePreOrder/deliveryStatus", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var ids = (await Reply.JsonBodyAsync(context.Request))["ids"] as JsonArray ?? [];
            lock (store.Gate)
                return Rows(store, ids.Select(LocalDataJson.Int).Where(store.PreOrders.ContainsKey).Select(sn => store.PreOrders[sn]));
        });

        // No real rider here: a called rider stays at ASSIGNING_DRIVER until it is cancelled.
        app.MapPost("/OnlinePreOrder/assignRider", async (HttpContext context, StubStore store) =>
            await PreOrderJsonAsync(context, store, "p_sn", order =>
            {
                var already = LocalDataJson.Int(order["riderCalled"]) == 1;
                if (!already)
                {
                    order["riderCalled"] = 1;
                    order["delivery_status"] = "ASSIGNING_DRIVER";
                    order["delivery_order_id"] = "D" + LocalDataJson.Int(order["sn"]);
                    order["delivery_provider"] = "stand-in";
                    order["delivery_requested_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                return new JsonObject
                {
                    ["delivery_status"] = LocalDataJson.Text(order["delivery_status"]),
                    ["delivery_order_id"] = LocalDataJson.Text(order["delivery_order_id"]),
                    ["already_called"] = already ? 1 : 0,
                };
            }));

        app.MapPost("/OnlinePreOrder/cancelDelivery", async (HttpContext context, StubStore store) =>
            await PreOrderJsonAsync(context, store, "id", order =>
            {
                CancelRider(order);
                return new JsonObject { ["delivery_status"] = "CANCELED" };
            }));

        app.MapPost("/OnlinePreOrder/autoCancelDelivery", async (HttpContext context, StubStore store) =>
            await PreOrderJsonAsync(context, store, "id", order =>
            {
                var alreadyDone = LocalDataJson.Int(order["riderCalled"]) == 0;
                CancelRider(order);
                return new JsonObject { ["already_done"] = alreadyDone ? 1 : 0 };
            }));

        app.MapPost("/OnlinePreOrder/markQrPaid", async (HttpContext context, StubStore store) =>
            await PreOrderJsonAsync(context, store, "p_sn", order =>
            {
                order["pay_status"] = "PAID";
                return null;
            }));

        // The customer was sent the confirmation.
        app.MapPost("/OnlinePreOrder/confirm", async (HttpContext context, StubStore store) =>
            await PreOrderJsonAsync(context, store, "p_sn", order =>
            {
                order["sent_sms"] = 1;
                return null;
            }));

        app.MapDelete("/OnlinePreOrder", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var sn = LocalDataJson.Int((await Reply.JsonBodyAsync(context.Request))["p_sn"]);
            lock (store.Gate)
                return store.PreOrders.Remove(sn) ? Reply.Ok() : Reply.Fail("Unknown pre-order");
        });
    }

    private static int Sn(string text) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sn) ? sn : 0;

    /// <summary>Pre-orders not yet taken in by the POS, cancelled ones left out.</summary>
    private static IEnumerable<JsonObject> Waiting(StubStore store) =>
        store.PreOrders.Values.Where(o => o["received"]?.GetValue<bool>() != true && LocalDataJson.Text(o["status"]) != "CANCEL");

    /// <summary>Copies of the orders, each with whether its address is barred now.</summary>
    private static IResult Rows(StubStore store, IEnumerable<JsonObject> orders)
    {
        var rows = new JsonArray();
        foreach (var order in orders)
        {
            var row = order.DeepClone().AsObject();
            row["ip_blocked"] = store.IsBlocked(LocalDataJson.Text(order["client_ip"])) ? 1 : 0;
            rows.Add(row);
        }
        return Reply.Ok(rows, rows.Count);
    }

    private static void CancelRider(JsonObject order)
    {
        order["riderCalled"] = 0;
        order["delivery_status"] = "CANCELED";
        foreach (var key in new[] { "driver_name", "driver_phone", "driver_plate", "driver_eta_min", "driver_distance_m" })
            order.Remove(key);
    }

    /// <summary>A PUT form naming a pre-order by p_sn; the change answers an error or null.</summary>
    private static async Task<IResult> PreOrderFormAsync(HttpContext context, StubStore store,
        Func<JsonObject, Dictionary<string, string>, string?> change)
    {
        if (!Reply.Authorized(context, store))
            return Reply.Fail(Reply.ExpiredToken);
        var form = await Reply.FormAsync(context.Request);
        var sn = Sn(form.Get("p_sn"));
        lock (store.Gate)
        {
            if (!store.PreOrders.TryGetValue(sn, out var order))
                return Reply.Fail("Unknown pre-order");
            var error = change(order, form);
            return error == null ? Reply.Ok() : Reply.Fail(error);
        }
    }

    /// <summary>A JSON POST naming a pre-order by the given key; the change answers the response.</summary>
    private static async Task<IResult> PreOrderJsonAsync(HttpContext context, StubStore store, string key,
        Func<JsonObject, JsonObject?> change)
    {
        if (!Reply.Authorized(context, store))
            return Reply.Fail(Reply.ExpiredToken);
        var sn = LocalDataJson.Int((await Reply.JsonBodyAsync(context.Request))[key]);
        lock (store.Gate)
            return store.PreOrders.TryGetValue(sn, out var order) ? Reply.Ok(change(order)) : Reply.Fail("Unknown pre-order");
    }
}
