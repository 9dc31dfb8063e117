/*
 * Tracks which QR order serial numbers were applied to which table and whether their slips
 * printed, saved as JSON keyed by serial number. MarkApplied adds or resets entries as unprinted,
 * MarkPrinted flags them, and NextPendingTable groups unprinted serials by table so callers can
 * print one table at a time. Each change rewrites the file, pruning first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PellaVex.Helpers;

namespace PellaVex.Services;

public sealed class QrOrderAppliedStore
{
    /// <summary>
    /// The window counts from the At time set by MarkApplied, not from printing; unprinted entries
    /// are never pruned.
    /// </summary>
    private static readonly TimeSpan KeepPrinted = TimeSpan.FromDays(2);
    private readonly string _path;
    private readonly Dictionary<int, Entry> _entries = new();

    public QrOrderAppliedStore(string? path = null)
    {
        _path = path ?? AppPaths.GetFile("qr-order-applied.json");
        Load();
    }

    public bool Contains(int sn) => _entries.ContainsKey(sn);

    public void MarkApplied(IEnumerable<int> sns, int tableNo)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var sn in sns)
            _entries[sn] = new Entry { TableNo = tableNo, Printed = false, At = now };
        Persist();
    }

    public void MarkPrinted(IEnumerable<int> sns)
    {
        foreach (var sn in sns)
        {
            // Serials not in the store are ignored.
            if (_entries.TryGetValue(sn, out var entry))
                entry.Printed = true;
        }

        Persist();
    }

    public (int TableNo, List<int> Sns)? NextPendingTable()
    {
        // The table comes from the first unprinted entry enumerated, and every unprinted serial on
        // that table is returned with it. E.g. unprinted 5 and 7 on table 3 give (3, [5, 7]).
        foreach (var entry in _entries.Values)
        {
            if (entry.Printed) continue;
            var tableNo = entry.TableNo;
            var sns = _entries.Where(x => !x.Value.Printed && x.Value.TableNo == tableNo)
                .Select(x => x.Key)
                .ToList();
            return (tableNo, sns);
        }

        return null;
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            // Entries are merged into the dictionary. On a read error it stays as it was and the
            // error is logged.
            var loaded = JsonSerializer.Deserialize<Dictionary<int, Entry>>(File.ReadAllText(_path));
            if (loaded != null)
            {
                foreach (var pair in loaded)
                    _entries[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("[QR] applied load failed: " + ex.Message);
        }
    }

    private void Persist()
    {
        // Printed entries whose At is older than now minus two days are removed.
        var expired = DateTimeOffset.UtcNow.Subtract(KeepPrinted).ToUnixTimeMilliseconds();
        foreach (var key in _entries.Where(x => x.Value.Printed && x.Value.At < expired).Select(x => x.Key).ToList())
            _entries.Remove(key);

        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is written to a temporary path and then moved over the real one. A failed
            // save is logged, and the in-memory entries are kept.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[QR] applied save failed: " + ex.Message);
        }
    }

    private sealed class Entry
    {
        public int TableNo { get; set; }

        public bool Printed { get; set; }

        /// <summary>
        /// Unix time in milliseconds (UTC) when the serial was last applied.
        /// </summary>
        public long At { get; set; }
    }
}
