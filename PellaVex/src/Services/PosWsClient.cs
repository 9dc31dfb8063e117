namespace PellaVex.Services;

/// <summary>JS lwsState.servers[i] — uuid per connection; placeId updated from yj-encoded query (GetSockInfo).</summary>
public sealed class PosWsClient
{
    public string Uuid { get; init; } = "";
    /// <summary>
    /// Defaults to 0 until SetClient assigns a place.
    /// </summary>
    public int PlaceId { get; set; }
    public int TableId { get; set; }
}
