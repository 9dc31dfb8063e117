using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Members: the list the POS loads, registering a new one (a barcode identifies a member card, so
/// one already in use is refused), prepaid balance used at payment, and points earned or redeemed
/// on a sale. A use or redeem larger than the balance is refused.
/// </summary>
public static class CustomerEndpoints
{
    public static void MapCustomerEndpoints(this WebApplication app)
    {
        var seeded = app.Services.GetRequiredService<StubStore>();
        lock (seeded.Gate)
            seeded.Customers.AddRange((seeded.Seed["customers"]?.AsArray() ?? []).Select(c => c!.DeepClone().AsObject()));

        app.MapGet("/Customers", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(new JsonArray(store.Customers.Select(c => c.DeepClone()).ToArray()), store.Customers.Count);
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

        // p_amount is signed: a use comes as a negative amount.
        app.MapPost("/Customers/prepaid", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!decimal.TryParse(form.Get("p_amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                return Reply.Fail("p_amount must be a number");
            lock (store.Gate)
                return Change(store, form, "prepaid", amount, "prepaid " + form.Get("p_state"));
        });

        // p_amount is the points; p_status IN earns them, DIS redeems them.
        app.MapPut("/Customers/points", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!decimal.TryParse(form.Get("p_amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount < 0)
                return Reply.Fail("p_amount must be a number of points");
            var sign = form.Get("p_status") switch { "IN" => 1, "DIS" => -1, _ => 0 };
            if (sign == 0)
                return Reply.Fail("p_status must be IN or DIS");
            lock (store.Gate)
                return Change(store, form, "points", sign * amount, form.Get("p_reason"));
        });
    }

    /// <summary>Moves the member's balance by delta and logs it. Call with the store's gate held.</summary>
    private static IResult Change(StubStore store, Dictionary<string, string> form, string balance, decimal delta, string reason)
    {
        var personId = int.TryParse(form.Get("p_person_id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        var customer = store.Customers.FirstOrDefault(c => LocalDataJson.Int(c["person_id"]) == personId && personId != 0)
                       ?? store.Customers.FirstOrDefault(c => LocalDataJson.Text(c["barcode"]) == form.Get("p_barcode") && form.Get("p_barcode") != "");
        if (customer == null)
            return Reply.Fail("Unknown customer");
        var next = LocalDataJson.Dec(customer[balance]) + delta;
        if (next < 0)
            return Reply.Fail("Not enough " + balance);
        customer[balance] = next;
        store.CustomerLogs.Add(new JsonObject
        {
            ["person_id"] = LocalDataJson.Int(customer["person_id"]),
            ["kind"] = balance,
            ["amount"] = delta,
            ["reason"] = reason,
            ["sale_id"] = form.Get("p_sale_id"),
            ["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        });
        return Reply.Ok(new JsonObject { [balance] = next });
    }
}
