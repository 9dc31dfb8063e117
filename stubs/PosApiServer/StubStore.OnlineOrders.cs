using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    private int _lastOnlineSn;

    /// <summary>
    /// Orders placed from the table QR menus, by sn, in the row shape the POS reads; "state" is
    /// "new" until the POS applies ("done") or cancels ("cancelled") them.
    /// </summary>
    public SortedDictionary<int, JsonObject> QrOrders { get; } = new();

    /// <summary>
    /// Online pre-orders (delivery, pickup), by sn. "received" marks those the POS has taken in;
    /// "status" runs APPLY, ORDER, COMPLETED (or CANCEL) and the delivery fields follow the rider.
    /// </summary>
    public SortedDictionary<int, JsonObject> PreOrders { get; } = new();

    /// <summary>Addresses barred from QR ordering, with the time the bar ends.</summary>
    public Dictionary<string, DateTime> BlockedIps { get; } = new();

    public bool IsBlocked(string ip) => BlockedIps.TryGetValue(ip, out var until) && until > DateTime.Now;

    /// <summary>
    /// Keeps a placed order under a new sn with the fields the POS reads filled in. Call with
    /// <see cref="Gate"/> held.
    /// </summary>
    public JsonObject AddOnlineOrder(SortedDictionary<int, JsonObject> list, JsonObject order)
    {
        var sn = ++_lastOnlineSn;
        var row = order.DeepClone().AsObject();
        row["sn"] = sn;
        row["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The day's running number, as the customer's receipt shows it.
        row["daily_no"] = list.Values.Count(o => LocalDataJson.Text(o["created"]).StartsWith(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal)) + 1;
        foreach (var (key, value) in new (string, JsonNode?)[]
                 {
                     ("name", ""), ("phone", ""), ("address", ""), ("memo", ""), ("delivery_memo", ""), ("table_no", 0),
                     ("items", new JsonArray()), ("payment", ""), ("type", ""), ("status", "APPLY"), ("pay_status", ""),
                     ("amount_due", 0), ("sent_sms", 0), ("riderCalled", 0), ("delivery_fee", 0), ("member_sn", 0),
                     ("client_ip", ""), ("delivery_fee_item_id", 0), ("delivery_status", ""), ("delivery_order_id", ""),
                     ("delivery_provider", ""), ("delivery_requested_at", ""), ("state", "new"),
                 })
            row.TryAdd(key, value);
        list[sn] = row;
        return row;
    }
}
