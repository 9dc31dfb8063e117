using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    /// <summary>Queue tickets in the order they were taken.</summary>
    public List<JsonObject> QueueTickets { get; } = new();
}
