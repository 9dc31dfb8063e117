/*
 * Carries a supplier's identity and contact details as JSON fields, with the capitalised keys TIN
 * and BRN mapped to Pascal-case properties. Every field starts as an empty string, so an omitted
 * key leaves text rather than null.
 */
using System.Text.Json.Serialization;

namespace PellaVex.Models;

public sealed class EinvoiceSupplier
{
    [JsonPropertyName("TIN")]
    public string Tin { get; set; } = "";

    [JsonPropertyName("BRN")]
    public string Brn { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    [JsonPropertyName("city")]
    public string City { get; set; } = "";

    [JsonPropertyName("postal")]
    public string Postal { get; set; } = "";

    [JsonPropertyName("stateCode")]
    public string StateCode { get; set; } = "";

    [JsonPropertyName("phone")]
    public string Phone { get; set; } = "";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("msic")]
    public string Msic { get; set; } = "";
}
