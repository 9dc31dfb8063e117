using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    /// <summary>The branch's members, from seed.json ("customers"), in the row shape the POS reads (PosCustomer).</summary>
    public List<JsonObject> Customers { get; } = new();

    /// <summary>Every prepaid use and points change, in the order they came.</summary>
    public List<JsonObject> CustomerLogs { get; } = new();

    /// <summary>Adds a customer with the next person id and no points, prepaid or discount. Call with <see cref="Gate"/> held.</summary>
    public JsonObject AddCustomer(string firstName, string phoneNumber, string barcode)
    {
        var personId = Customers.Select(c => LocalDataJson.Int(c["person_id"])).DefaultIfEmpty(0).Max() + 1;
        var customer = new JsonObject
        {
            ["id"] = personId,
            ["person_id"] = personId,
            ["first_name"] = firstName,
            ["phone_number"] = phoneNumber,
            ["barcode"] = barcode,
            ["disValue"] = 0,
            ["disType"] = "0",
            ["earn_point_rate"] = 0,
            ["points"] = 0,
            ["prepaid"] = 0,
            ["grade"] = 0,
            ["grade_expire"] = "",
            ["visitCount"] = 0,
            ["amountDue"] = 0,
        };
        Customers.Add(customer);
        return customer;
    }
}
