using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>The backend's reply shape, and the request helpers every endpoint uses.</summary>
public static class Reply
{
    public const string ExpiredToken = "Expired Token";

    public static IResult Ok(JsonNode? response = null, int totalRows = 0) =>
        Results.Json(new JsonObject { ["status"] = true, ["error"] = null, ["response"] = response, ["totalRows"] = totalRows });

    public static IResult Fail(string error) =>
        Results.Json(new JsonObject { ["status"] = false, ["error"] = error, ["response"] = null, ["totalRows"] = 0 });

    /// <summary>True when the request carries a Bearer token that this server issued.</summary>
    public static bool Authorized(HttpContext context, StubStore store)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && store.HasToken(header[7..].Trim());
    }

    public static async Task<Dictionary<string, string>> FormAsync(HttpRequest request)
    {
        if (!request.HasFormContentType)
            return new();
        var form = await request.ReadFormAsync();
        return form.ToDictionary(f => f.Key, f => f.Value.ToString());
    }

    public static async Task<JsonObject> JsonBodyAsync(HttpRequest request)
    {
        try
        {
            return (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }

    public static string Get(this Dictionary<string, string> form, string key) =>
        form.TryGetValue(key, out var value) ? value : "";
}
