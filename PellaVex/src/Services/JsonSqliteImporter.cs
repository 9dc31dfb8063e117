/*
 * Defines the shape of the db2024.json export, which holds a database name, version, mode,
 * encrypted flag and a list of tables. Each table has a column schema and raw values, and Parse
 * deserializes the whole document.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PellaVex.Services;

/// <summary>SytaNorPos <c>exportToJsonSqlite</c> / <c>importFromJsonSqlite</c> — db2024.json.</summary>
public sealed class JsonSqliteExport
{
    [JsonPropertyName("database")]
    public string Database { get; set; } = "";

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";

    [JsonPropertyName("encrypted")]
    public bool Encrypted { get; set; }

    [JsonPropertyName("tables")]
    public List<JsonSqliteTable> Tables { get; set; } = [];

    /// <summary>
    /// A JSON literal null makes deserialization return null, which is turned into an
    /// InvalidOperationException. Malformed JSON throws from the serializer itself.
    /// </summary>
    public static JsonSqliteExport Parse(string json)
    {
        return JsonSerializer.Deserialize<JsonSqliteExport>(json)
            ?? throw new InvalidOperationException("db2024.json parse failed");
    }
}

public sealed class JsonSqliteTable
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("schema")]
    public List<JsonSqliteColumn> Schema { get; set; } = [];

    /// <summary>
    /// The rows are kept as an unparsed JsonElement, so their shape is decided by whoever reads
    /// them.
    /// </summary>
    [JsonPropertyName("values")]
    public JsonElement Values { get; set; }
}

public sealed class JsonSqliteColumn
{
    [JsonPropertyName("column")]
    public string Column { get; set; } = "";

    [JsonPropertyName("value")]
    public string Value { get; set; } = "";
}
