using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// GET /Main/resource with the session's token: the categories, the menu items and the last sale
/// sequence.
/// </summary>
public sealed class MenuResourceService
{
    private readonly RestApiService _api;
    private readonly SessionService _session;

    public MenuResourceService(RestApiService api, SessionService session)
    {
        _api = api;
        _session = session;
    }

    public async Task<MenuResourceResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        var response = await _api.GetAsync(ApiConstants.ResourcePath, _session.AccessToken, cancellationToken).ConfigureAwait(false);
        if (!response.Status)
            return MenuResourceResult.Fail(response.Error ?? "Menu download failed");
        if (response.Response.ValueKind != JsonValueKind.Object)
            return MenuResourceResult.Fail("Empty menu response");

        var root = response.Response;
        var resource = new MenuResource
        {
            Categories = ReadList<Category>(root, "categories"),
            // Feeds name the item list either "menus" or "items".
            Items = root.TryGetProperty("menus", out _) ? ReadList<MenuItem>(root, "menus") : ReadList<MenuItem>(root, "items"),
            LastSequenceSale = root.TryGetProperty("lastSequenceSale", out var last)
                ? last.Deserialize<int>(JsonOptions.Default) : 0,
        };
        // A fresh menu carries no extra print place (PlaceId2); put back the ones kept locally.
        ExtraPrintPlaceStore.Apply(resource.Items);
        return MenuResourceResult.Ok(resource);
    }

    private static List<T> ReadList<T>(JsonElement root, string key) =>
        root.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.Deserialize<List<T>>(JsonOptions.Default) ?? new List<T>()
            : new List<T>();
}

public sealed class MenuResourceResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public MenuResource Resource { get; init; } = new();

    public static MenuResourceResult Ok(MenuResource resource) => new() { Success = true, Resource = resource };
    public static MenuResourceResult Fail(string error) => new() { Success = false, Error = error };
}
