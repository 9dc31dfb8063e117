/*
 * Picks the printer, cashier or extra, that an order slip goes to for a table zone, using a
 * per-zone map in OrderSlipByZoneSetting. A zone counts only when its id is positive, its name is
 * not blank, its id is not repeated and at least one table with Split 0 uses it. The choice is
 * offered only when two or more zones are given and one of them counts. ResolvePrinter chains
 * these checks and ToTargets turns the result into flags. Normalize and the JSON converter both
 * drop map values other than the two printer names.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>出餐单分区（开单 Slip 印表与<code>charge=take</code> 出餐回执）。</summary>
public static class OrderSlipZone
{
    /// <summary>
    /// These two strings are the only values IsPrinter accepts, compared case-sensitively.
    /// </summary>
    public const string Cashier = "cashier";
    public const string Extra = "extra";

    public static bool IsPrinter(string? value)
        => value is Cashier or Extra;

    /// <summary>可参与映射且当前会用到的分区（与分区表 + <see cref="PosTable.ZoneId"/> 对齐）。</summary>
    public static List<TableZone> GetValidZones(
        IEnumerable<TableZone>? zones,
        IEnumerable<PosTable>? tables)
    {
        // Null zone or table lists are treated as empty.
        var source = zones?.ToList() ?? [];
        var allTables = tables?.ToList() ?? [];
        var valid = new List<TableZone>();
        var seen = new HashSet<int>();
        foreach (TableZone zone in source)
        {
            if (zone == null)
            {
                continue;
            }
            string name = (zone.Name ?? "").Trim();
            // Once an id is accepted, later zones with the same id are skipped even if their names
            // differ.
            if (zone.Id <= 0 || name.Length == 0 || seen.Contains(zone.Id))
            {
                continue;
            }
            // Tables with a non-zero Split do not make a zone count as in use.
            bool inUse = allTables.Any(t => t != null && t.Split == 0 && t.ZoneId == zone.Id);
            if (!inUse)
            {
                continue;
            }
            seen.Add(zone.Id);
            // The result holds new zone objects with the trimmed name.
            valid.Add(new TableZone { Id = zone.Id, Name = name });
        }
        return valid;
    }

    public static bool CanShow(
        IEnumerable<TableZone>? zones,
        IEnumerable<PosTable>? tables)
    {
        List<TableZone> all = zones?.ToList() ?? [];
        // The two-zone minimum counts every supplied zone, valid or not. Example: zones 1 and 2
        // where only zone 1 has tables gives true.
        return all.Count >= 2 && GetValidZones(all, tables).Count > 0;
    }

    public static string? ResolvePrinter(
        OrderSlipByZoneSetting? setting,
        IEnumerable<TableZone>? zones,
        IEnumerable<PosTable>? tables,
        int zoneId)
    {
        // A missing or disabled setting, or a non-positive zone id, means no printer.
        if (setting == null || !setting.Enabled || zoneId <= 0)
        {
            return null;
        }
        List<TableZone> all = zones?.ToList() ?? [];
        List<PosTable> allTables = tables?.ToList() ?? [];
        if (!CanShow(all, allTables))
        {
            return null;
        }
        List<TableZone> valid = GetValidZones(all, allTables);
        bool isValidZone = valid.Any(z => z.Id == zoneId);
        if (!isValidZone)
        {
            return null;
        }
        // Map keys are zone ids as decimal text, e.g. zone 12 is looked up as "12"; the value must
        // be cashier or extra.
        if (setting.Map == null || !setting.Map.TryGetValue(zoneId.ToString(), out string? printer) || !IsPrinter(printer))
        {
            return null;
        }
        return printer;
    }

    /// <summary>
    /// Maps cashier to (true, false), extra to (false, true) and anything else, including null, to
    /// null.
    /// </summary>
    public static OrderSlipTargets? ToTargets(string? printer)
        => printer switch
        {
            Cashier => new OrderSlipTargets(true, false),
            Extra => new OrderSlipTargets(false, true),
            _ => null
        };

    /// <summary>JSON 读入后净化：剔除非法打印机取值，保证只含 cashier/extra。</summary>
    public static OrderSlipByZoneSetting Normalize(OrderSlipByZoneSetting? setting)
    {
        // Never returns null: a null setting gives Enabled false and an empty map, and valid keys
        // are kept unchanged.
        var map = new Dictionary<string, string>();
        if (setting?.Map != null)
        {
            foreach (var (key, value) in setting.Map)
            {
                if (IsPrinter(value))
                {
                    map[key] = value;
                }
            }
        }
        return new OrderSlipByZoneSetting
        {
            Enabled = setting?.Enabled ?? false,
            Map = map
        };
    }
}

public sealed record OrderSlipTargets(bool Cashier, bool Extra);

[JsonConverter(typeof(OrderSlipByZoneConverter))]
public sealed class OrderSlipByZoneSetting
{
    public bool Enabled { get; set; }
    public Dictionary<string, string> Map { get; set; } = [];
}

public sealed class OrderSlipByZoneConverter : JsonConverter<OrderSlipByZoneSetting>
{
    /// <summary>
    /// With HandleNull set, Read also receives JSON null; it parses to a Null element, fails the
    /// object check and returns null.
    /// </summary>
    public override bool HandleNull => true;

    public override OrderSlipByZoneSetting? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        JsonElement root;
        try
        {
            using JsonDocument doc = JsonDocument.ParseValue(ref reader);
            // The root is cloned because the JsonDocument is disposed when the block ends.
            root = doc.RootElement.Clone();
        }
        catch
        {
            // Input that cannot be parsed yields a null setting instead of an exception.
            return null;
        }

        try
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var result = new OrderSlipByZoneSetting();
            // Only the JSON literal true enables the setting; a string "true" or 1 leaves it
            // false. The property names "enabled" and "map" are matched case-sensitively.
            if (root.TryGetProperty("enabled", out JsonElement enEl)
                && enEl.ValueKind == JsonValueKind.True)
            {
                result.Enabled = true;
            }
            if (root.TryGetProperty("map", out JsonElement mapEl)
                && mapEl.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty prop in mapEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String
                        && OrderSlipZone.IsPrinter(prop.Value.GetString()))
                    {
                        // If a key appears more than once, the last valid value wins.
                        result.Map[prop.Name] = prop.Value.GetString()!;
                    }
                }
            }
            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes {"enabled": ..., "map": {...}} with only cashier or extra values, the same shape Read
    /// accepts.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        OrderSlipByZoneSetting? value,
        JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteBoolean("enabled", value.Enabled);
        writer.WriteStartObject("map");
        foreach (var (key, printer) in value.Map)
        {
            if (OrderSlipZone.IsPrinter(printer))
            {
                writer.WriteString(key, printer);
            }
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}
