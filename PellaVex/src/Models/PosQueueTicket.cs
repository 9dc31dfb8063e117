using System.Text.Json.Serialization;

namespace PellaVex.Models;

/// <summary>One ticket of the server queue, as /queue/listWaiting returns it.</summary>
public sealed class PosQueueTicket
{
    [JsonPropertyName("sn")] public int Sn { get; set; }
    [JsonPropertyName("seq")] public int Seq { get; set; }
    [JsonPropertyName("party_size")] public int PartySize { get; set; }
    [JsonPropertyName("ticket_code")] public string TicketCode { get; set; } = "";
    [JsonPropertyName("phone")] public string Phone { get; set; } = "";
    /// <summary>waiting, called or cancelled.</summary>
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("called_at")] public string CalledAt { get; set; } = "";
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
}
