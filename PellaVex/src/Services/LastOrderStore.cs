/*
 * Keeps the last printed copy of each order, keyed by order id, in memory and in a JSON file. The
 * file is loaded once in the constructor. Every SetLastOrder or successful Remove rewrites the
 * whole file, and a re-print of the same id replaces the stored copy in place.
 */
using System.IO;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>JS <c>poses</c> / <c>posOrderIds</c> / <c>posOrderIdx</c> in lastOrder.json — last order per table (replace on re-print).</summary>
public sealed class LastOrderStore
{
    private readonly string _path;
    private readonly List<PosOrder> _orders = [];
    /// <summary>
    /// These printed-item keys live only in memory; Load and Persist never read or write them.
    /// </summary>
    private readonly HashSet<string> _printedItemKeys = [];

    public LastOrderStore(string? path = null)
    {
        // The file is read right away, so the store is populated as soon as it is constructed.
        _path = path ?? AppPaths.GetFile("last-orders.json");
        Load();
    }

    public IReadOnlyList<PosOrder> Orders => _orders;

    public HashSet<string> PrintedItemKeys => _printedItemKeys;

    public int FindIndex(int orderId) => _orders.FindIndex(x => x.Id == orderId);

    public PosOrder? Find(int orderId)
    {
        int index = FindIndex(orderId);
        return index < 0 ? null : _orders[index];
    }

    /// <summary>
    /// A clone is stored, so later changes to the caller's order do not reach the saved copy. An
    /// existing entry keeps its position in the list.
    /// </summary>
    public void SetLastOrder(PosOrder order)
    {
        PosOrder clone = OrderJson.CloneOrder(order);
        int index = FindIndex(order.Id);

        if (index >= 0)
        {
            _orders[index] = clone;
        }
        else
        {
            _orders.Add(clone);
        }

        Persist();
    }

    public void Remove(int orderId)
    {
        int index = FindIndex(orderId);

        if (index >= 0)
        {
            _orders.RemoveAt(index);
            Persist();
        }
    }

    /// <summary>
    /// A missing or unreadable file leaves the list empty and only logs a warning, so construction
    /// does not throw for a bad file.
    /// </summary>
    private void Load()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<List<PosOrder>>(File.ReadAllText(_path), OrderJson.Options);

            if (loaded != null)
            {
                _orders.Clear();
                _orders.AddRange(loaded);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("[PRINT] last-orders load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The directory is created on demand. If writing fails, the in-memory list still holds the
    /// change and only a warning is logged.
    /// </summary>
    private void Persist()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_path);

            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(_path, JsonSerializer.Serialize(_orders, OrderJson.Options));
        }
        catch (Exception ex)
        {
            AppLog.Warn("[PRINT] last-orders save failed: " + ex.Message);
        }
    }
}
