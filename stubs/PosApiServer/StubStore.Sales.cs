using System.Globalization;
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
        var key = LocalKey(sale);
        if (_saleIdsByLocalKey.TryGetValue(key, out var known))
            return (known, false);
        var saleId = ++_lastSaleId;
        var stored = sale.DeepClone().AsObject();
        stored["sale_id"] = saleId;
        Sales[saleId] = stored;
        _saleIdsByLocalKey[key] = saleId;
        return (saleId, true);
    }

    /// <summary>
    /// Makes the sales of one business day those the app sent: sales of the day it no longer has
    /// are dropped, those it has keep their server id with the content it sent, new ones get an id.
    /// Sales outside the day are ignored. Returns the server id of each kept sale. Call with
    /// <see cref="Gate"/> held.
    /// </summary>
    public List<(int Id, int SaleId)> ReplaceDay(string day, IEnumerable<JsonObject> sales)
    {
        var kept = sales.Where(s => InDays(s, day, day)).ToList();
        var keys = kept.Select(LocalKey).ToHashSet();
        foreach (var (saleId, stored) in Sales.Where(p => InDays(p.Value, day, day) && !keys.Contains(LocalKey(p.Value))).ToList())
        {
            Sales.Remove(saleId);
            SaleExtras.Remove(saleId);
            _saleIdsByLocalKey.Remove(LocalKey(stored));
        }

        var ids = new List<(int Id, int SaleId)>();
        foreach (var sale in kept)
        {
            var (saleId, isNew) = AddSale(sale);
            if (!isNew)
            {
                var stored = sale.DeepClone().AsObject();
                stored["sale_id"] = saleId;
                Sales[saleId] = stored;
            }
            ids.Add((LocalDataJson.Int(sale["id"]), saleId));
        }
        return ids;
    }

    /// <summary>
    /// Whether the sale was made in the business days from beginDay to endDay: from the branch's
    /// open hour on the first day to the last second of its close hour on the day after the last,
    /// the window the app's BusinessDay gives.
    /// </summary>
    public bool InDays(JsonObject sale, string beginDay, string endDay)
    {
        var open = (int?)Branch["openTime"] ?? 0;
        var close = (int?)Branch["closeTime"] ?? 0;
        var from = beginDay + (open > 0 ? $" {open:00}:00:00" : " 00:00:00");
        var to = close > 0
            ? DateTime.ParseExact(endDay, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + $" {close:00}:59:59"
            : endDay + " 23:59:59";
        var created = LocalDataJson.Text(sale["created"]);
        return string.CompareOrdinal(created, from) >= 0 && string.CompareOrdinal(created, to) <= 0;
    }

    private static string LocalKey(JsonObject sale) => LocalDataJson.Int(sale["id"]) + "|" + LocalDataJson.Text(sale["created"]);
}
