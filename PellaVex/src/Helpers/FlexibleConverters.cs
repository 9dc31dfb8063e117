using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PellaVex.Helpers;

/// <summary>
/// Reads an int from a number, a numeric string, a bool or null; anything unreadable is 0, so one
/// odd field never drops a whole list.
/// </summary>
public sealed class FlexibleIntConverter : JsonConverter<int>
{
    public override bool HandleNull => true;

    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = FlexibleDoubleConverter.ReadDouble(ref reader);
        return value is >= int.MinValue and <= int.MaxValue ? (int)value : 0;
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}

/// <summary>
/// Reads a double from a number, a numeric string, a bool or null; writes a real number (0 for
/// NaN and infinity, which JSON cannot hold).
/// </summary>
public sealed class FlexibleDoubleConverter : JsonConverter<double>
{
    public override bool HandleNull => true;

    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        ReadDouble(ref reader);

    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(double.IsFinite(value) ? value : 0);

    internal static double ReadDouble(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                return reader.TryGetDouble(out var number) ? number : 0;
            case JsonTokenType.String:
                return double.TryParse(reader.GetString()?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                       && double.IsFinite(parsed) ? parsed : 0;
            case JsonTokenType.True:
                return 1;
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
                reader.Skip();
                return 0;
            default:
                return 0;
        }
    }
}

/// <summary>
/// Reads a bool from true/false, a number (non-zero is true) or a string ("1", "true", "y",
/// "yes"); null and anything else is false.
/// </summary>
public sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool HandleNull => true;

    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.Number:
                return reader.TryGetDouble(out var number) && number != 0;
            case JsonTokenType.String:
                var text = reader.GetString()?.Trim().ToLowerInvariant();
                return text is "1" or "true" or "y" or "yes";
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
                reader.Skip();
                return false;
            default:
                return false;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
