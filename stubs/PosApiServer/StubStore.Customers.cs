using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    /// <summary>The branch's members, from seed.json ("customers"), in the row shape the POS reads.</summary>
    public List<JsonObject> Customers { get; } = new();

    /// <summary>Every prepaid use and points change, in the order they came.</summary>
    public List<JsonObject> CustomerLogs { get; } = new();
}
