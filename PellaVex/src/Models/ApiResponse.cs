/*
 * Server reply envelope: a status flag and row count read through the converters from
 * PellaVex.Helpers, optional error text, and the payload kept as a raw JsonElement for later typed
 * parsing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

public sealed class ApiResponse
{
    [JsonPropertyName("status")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Status { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("response")]
    public JsonElement Response { get; set; }

    [JsonPropertyName("totalRows")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TotalRows { get; set; }
}
