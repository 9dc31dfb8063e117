using System.Text.Json.Serialization;

namespace SytaNorUpdate;

/// <summary>
/// Shape of the update manifest JSON; missing fields fall back to an empty version and an empty
/// file list.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("files")]
    public List<UpdateFileEntry> Files { get; set; } = new();
}

/// <summary>
/// One payload file; path, size and SHA-256 come from the manifest as given.
/// </summary>
public sealed class UpdateFileEntry
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Persisted retry state; both fields are stored as strings, and an empty failed version means no
/// failure is on record.
/// </summary>
public sealed class UpdateState
{
    [JsonPropertyName("lastFailedVersion")]
    public string LastFailedVersion { get; set; } = "";

    [JsonPropertyName("lastAttemptUtc")]
    public string LastAttemptUtc { get; set; } = "";
}

public sealed class UpdateProgress
{
    public int Completed { get; init; }
    public int Total { get; init; }
    public int Percent { get; init; }
    public string Phase { get; init; } = "";
}

/// <summary>
/// Outcome of an update run, including whether a rollback happened and whether the POS app was
/// started or left running.
/// </summary>
public sealed class UpdateResult
{
    public bool Success { get; init; }
    public bool RolledBack { get; init; }
    public bool PosStarted { get; init; }
    public bool PosStillRunning { get; init; }
    public IReadOnlyList<string> Downloaded { get; init; } = Array.Empty<string>();
    public string Error { get; init; } = "";
}
