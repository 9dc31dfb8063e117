using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Member customers: the list the main screen loads for the member search, and registering a new
/// one. A barcode identifies a member card, so a barcode already in use is refused.
/// </summary>
public static class CustomerEndpoints
{
    public static void MapCustomerEndpoints(this WebApplication app)
    {
        app.MapGet("/Customers", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(new JsonArray(store.Customers.Select(c => (JsonNode)c.DeepClone()).ToArray()), store.Customers.Count);
        });

        app.MapPost("/Customers/add", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var firstName = form.Get("p_first_name").Trim();
            var phone = form.Get("p_phone_number").Trim();
            var barcode = form.Get("p_barcode").Trim();
            if (firstName == "")
                return Reply.Fail("p_first_name is required");
            lock (store.Gate)
            {
                if (barcode != "" && store.Customers.Any(c => LocalDataJson.Text(c["barcode"]) == barcode))
                    return Reply.Fail("barcode already registered");
                return Reply.Ok(store.AddCustomer(firstName, phone, barcode).DeepClone());
            }
        });
    }
}
