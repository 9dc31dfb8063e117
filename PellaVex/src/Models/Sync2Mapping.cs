using System.Text.Json.Serialization;
using PellaVex.Helpers;

namespace PellaVex.Models;

/// <summary>One row of the sync2 reply: the local tb_sales id and the server's sale id.</summary>
public sealed class Sync2Mapping
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; set; }

    [JsonPropertyName("sale_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int SaleId { get; set; }
}
