using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    /// <summary>The latest cashup of each business day (yyyy-MM-dd), as the app sent it.</summary>
    public SortedDictionary<string, JsonObject> Cashups { get; } = new(StringComparer.Ordinal);

    /// <summary>Business days the app has closed, with the time the close arrived.</summary>
    public SortedDictionary<string, string> ClosedDays { get; } = new(StringComparer.Ordinal);
}
