using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// SYTANOR 패킷 JSON 직렬화/역직렬화 — pospw CmdModel / Gson 규칙 미러링.
/// data는 객체이거나 pospw처럼 이중 인코딩된 문자열일 수 있다.
/// </summary>
public static class PosPacketCodec
{
    public static string Encode(int id, object? data)
    {
        var packet = new PosPacket { Id = id, Data = ToDataString(data) };
        return JsonSerializer.Serialize(packet, OrderJson.Options);
    }

    public static string Encode(PosPacket packet) =>
        JsonSerializer.Serialize(packet, OrderJson.Options);

    public static PosPacket Decode(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new PosPacket();

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var id = 0;
        if (root.TryGetProperty("id", out var idEl))
        {
            id = idEl.ValueKind == JsonValueKind.Number
                ? idEl.GetInt32()
                : int.TryParse(idEl.GetString(), out var parsed) ? parsed : 0;
        }

        var data = "";
        if (root.TryGetProperty("data", out var dataEl))
        {
            data = dataEl.ValueKind == JsonValueKind.String
                ? dataEl.GetString() ?? ""
                : dataEl.GetRawText();
        }

        return new PosPacket { Id = id, Data = data };
    }

    public static string ToDataString(object? data)
    {
        if (data is null) return "";
        if (data is string s) return s;
        return JsonSerializer.Serialize(data, OrderJson.Options);
    }

    public static int ParseIntData(string? data)
    {
        if (int.TryParse(data, out var i)) return i;
        try
        {
            using var doc = JsonDocument.Parse(data!);
            if (doc.RootElement.ValueKind == JsonValueKind.Number)
                return doc.RootElement.GetInt32();
        }
        catch (JsonException)
        {
        }
        return 0;
    }
}
