using System.Text.Json;
using PellaVex.Services;

namespace PellaVex.Helpers;

/// <summary>
/// Menu pictures are stored by file name; the image host serves them under
/// <see cref="ApiConstants.ImageUrl"/>.
/// </summary>
public static class MenuImageUrl
{
    /// <summary>"" for no picture or the server's placeholder; a full URL is kept as it is.</summary>
    public static string Resolve(string? fileOrUrl)
    {
        if (!MenuImageSource.IsRealImage(fileOrUrl))
            return "";
        var value = fileOrUrl!.Trim();
        return value.Contains("://", StringComparison.Ordinal) ? value : ApiConstants.ImageUrl + "/" + value;
    }

    /// <summary>The stored file name in an /Items/upload reply: the text itself, or the first of a list.</summary>
    public static string? FirstFileName(JsonElement response) => response.ValueKind switch
    {
        JsonValueKind.String => response.GetString(),
        JsonValueKind.Array when response.GetArrayLength() > 0 && response[0].ValueKind == JsonValueKind.String => response[0].GetString(),
        _ => null,
    };
}
