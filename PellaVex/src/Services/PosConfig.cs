using System.Text.Json.Serialization;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// The root of config.json. The names are pinned because the file also travels to the backend as
/// the "config" storage item.
/// </summary>
public sealed class PosConfig
{
    [JsonPropertyName("printers")]
    public List<PosPrinter>? Printers { get; set; }

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("ipBand")]
    public string? IpBand { get; set; }
}
