using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

// A named floor area in a store ("Dining", "Zone 1", ...).
public sealed class TableZone
{
    /// <summary>
    /// FlexibleIntConverter lets the id be read through a custom converter instead of the default
    /// number handling.
    /// </summary>
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleIntConverter))] public int Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

// One cell of a zone's map: the table it holds, or a named divider line.
public sealed class ZoneSlot
{
    [JsonPropertyName("tableId")][JsonConverter(typeof(FlexibleIntConverter))] public int TableId { get; set; }
    [JsonPropertyName("dropped")][JsonConverter(typeof(FlexibleBoolConverter))] public bool Dropped { get; set; }
    [JsonPropertyName("divider")][JsonConverter(typeof(FlexibleBoolConverter))] public bool Divider { get; set; }
    [JsonPropertyName("vertical")][JsonConverter(typeof(FlexibleBoolConverter))] public bool Vertical { get; set; }
    [JsonPropertyName("columns")][JsonConverter(typeof(FlexibleIntConverter))] public int Columns { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    /// <summary>
    /// A slot counts as a divider when flagged, or when it holds no table, was not dropped and
    /// still carries a name. A slot with TableId 0 and an empty name is neither a table nor a
    /// divider.
    /// </summary>
    public bool IsDivider => Divider || (TableId <= 0 && !Dropped && !string.IsNullOrWhiteSpace(Name));
}

// One zone's grid of slots.
public sealed class ZoneLayout
{
    [JsonPropertyName("zoneId")][JsonConverter(typeof(FlexibleIntConverter))] public int ZoneId { get; set; }
    /// <summary>
    /// Despite its name, this list holds the slots of the single zone given by ZoneId.
    /// </summary>
    [JsonPropertyName("zones")] public List<ZoneSlot> Zones { get; set; } = new();
}
