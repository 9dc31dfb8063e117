using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    private int _lastPersonId;

    /// <summary>Member customers, each in the JSON shape the app reads (PosCustomer).</summary>
    public List<JsonObject> Customers { get; } = new();

    /// <summary>Adds a customer with a new person id and no points, prepaid or discount. Call with <see cref="Gate"/> held.</summary>
    public JsonObject AddCustomer(string firstName, string phoneNumber, string barcode)
    {
        var personId = ++_lastPersonId;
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
