using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    private int _lastSaleId;
    private readonly Dictionary<string, int> _saleIdsByLocalKey = new();

    /// <summary>
    /// Uploaded sales by server sale id, each the app's PosSale JSON as sent (its local "id" kept)
    /// with "sale_id" set to the server id.
    /// </summary>
    public SortedDictionary<int, JsonObject> Sales { get; } = new();

    /// <summary>What came along with a sale upload (order, purchase event, points logs), by sale id.</summary>
    public Dictionary<int, JsonObject> SaleExtras { get; } = new();

    /// <summary>Cancel reports: whole orders (kind "cancel") and single lines (kind "partial").</summary>
    public List<JsonObject> SaleCancels { get; } = new();

    /// <summary>The highest sale sequence the server holds; the app seeds its own from it.</summary>
    public int LastSequenceSale()
    {
        lock (Gate)
            return Sales.Values.Select(s => LocalDataJson.Int(s["sequence"])).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Stores a copy of a sale under a new server id. The app retries uploads it is unsure of, so the same
    /// local id and creation time give back the first id instead of a second copy (isNew false).
    /// Call with <see cref="Gate"/> held.
    /// </summary>
    public (int SaleId, bool IsNew) AddSale(JsonObject sale)
    {
        var key = LocalDataJson.Int(sale["id"]) + "|" + LocalDataJson.Text(sale["created"]);
        if (_saleIdsByLocalKey.TryGetValue(key, out var known))
            return (known, false);
        var saleId = ++_lastSaleId;
        var stored = sale.DeepClone().AsObject();
        stored["sale_id"] = saleId;
        Sales[saleId] = stored;
        _saleIdsByLocalKey[key] = saleId;
        return (saleId, true);
    }
}
