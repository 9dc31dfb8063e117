using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    /// <summary>
    /// The device backup: each setting file's raw text under its key (no p_ prefix) plus "tables";
    /// null until the app first uploads one. An upload replaces the whole set.
    /// </summary>
    public JsonObject? Storage { get; set; }

    /// <summary>Each table's amount due as the POS last reported it, by table id.</summary>
    public SortedDictionary<int, JsonObject> TableStatuses { get; } = new();

    /// <summary>The last developer exports: the local tables and the local database schema.</summary>
    public JsonObject? ExportedItems { get; set; }
    public JsonObject? VerifiedSchema { get; set; }
}
