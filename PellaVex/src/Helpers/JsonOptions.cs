using System.Text.Json;
using System.Text.Json.Serialization;

namespace PellaVex.Helpers;

public static class JsonOptions
{
    public static JsonSerializerOptions Default { get; } = Create();

    /// <summary>
    /// A new options object is built once and shared; reads through Default all use these
    /// converters.
    /// </summary>
    private static JsonSerializerOptions Create() => new()
    {
        PropertyNameCaseInsensitive = true,
        // The server sends numbers as quoted strings ("4","2"), so a stock
        // numeric converter rejects the whole table model and the search list
        // comes back empty. Read numbers that arrive as quoted text, and
        // coerce booleans the same way.
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters =
        {
            new FlexibleIntConverter(),
            new FlexibleDoubleConverter(),
            new FlexibleBoolConverter()
        }
    };
}
