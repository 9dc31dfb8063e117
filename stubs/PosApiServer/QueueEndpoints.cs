using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// The waiting queue: guests take tickets (as from the shop's kiosk, here a plain POST), the POS
/// lists those not yet seated, calls the next one and cancels one.
/// </summary>
public static class QueueEndpoints
{
    public static void MapQueueEndpoints(this WebApplication app)
    {
        app.MapPost("/queue/add", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            lock (store.Gate)
            {
                var seq = store.QueueTickets.Count + 1;
                var ticket = new JsonObject
                {
                    ["sn"] = seq,
                    ["seq"] = seq,
                    ["ticket_code"] = "Q" + seq.ToString("000", CultureInfo.InvariantCulture),
                    ["party_size"] = int.TryParse(form.Get("p_party_size"), out var size) ? size : 1,
                    ["phone"] = form.Get("p_phone"),
                    ["status"] = "waiting",
                    ["called_at"] = "",
                    ["created_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                };
                store.QueueTickets.Add(ticket);
                return Reply.Ok(ticket.DeepClone());
            }
        });

        app.MapGet("/queue/listWaiting", (HttpContext context, StubStore store, int? limit) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
            {
                var rows = store.QueueTickets
                    .Where(t => (string?)t["status"] is "waiting" or "called")
                    .Take(limit ?? 200)
                    .Select(t => t.DeepClone())
                    .ToArray();
                return Reply.Ok(new JsonArray(rows), rows.Length);
            }
        });

        app.MapPost("/queue/callNext", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
            {
                var next = store.QueueTickets.FirstOrDefault(t => (string?)t["status"] == "waiting");
                if (next is null)
                    return Reply.Fail("no_waiting");
                next["status"] = "called";
                next["called_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return Reply.Ok(next.DeepClone());
            }
        });

        app.MapPost("/queue/setCancelled", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            lock (store.Gate)
            {
                var ticket = store.QueueTickets.FirstOrDefault(t => ((int?)t["sn"])?.ToString(CultureInfo.InvariantCulture) == form.Get("ticket_sn"));
                if (ticket is null)
                    return Reply.Fail("ticket not found");
                ticket["status"] = "cancelled";
                return Reply.Ok();
            }
        });
    }
}
