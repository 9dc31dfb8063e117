using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Reading the JSON the app puts in form fields. The app writes numbers as numbers, but rows that
/// went through a database may carry them as text, so both are read; an empty field means "none".
/// </summary>
public static class LocalDataJson
{
    /// <summary>False when the text is not JSON; blank text parses to null.</summary>
    public static bool TryParse(string text, out JsonNode? node)
    {
        node = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        try
        {
            node = JsonNode.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static string Text(JsonNode? node) => node switch
    {
        null => "",
        JsonValue value when value.TryGetValue<string>(out var s) => s,
        _ => node.ToJsonString(),
    };

    public static int Int(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue<int>(out var n)) return n;
            if (value.TryGetValue<bool>(out var b)) return b ? 1 : 0;
        }
        return int.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    public static decimal Dec(JsonNode? node)
    {
        if (node is JsonValue value && value.TryGetValue<decimal>(out var n))
            return n;
        return decimal.TryParse(Text(node), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    }

    /// <summary>Business days travel as yyyy-MM-dd, the app's BusinessDay format.</summary>
    public static bool IsDay(string day) =>
        DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
}
