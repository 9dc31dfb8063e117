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

    [JsonPropertyName("published_at")]
    public string? PublishedAt { get; set; }

    [JsonPropertyName("mandatory_after")]
    public string? MandatoryAfter { get; set; }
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

    /// <summary>
    /// The time of the last attempt as a value; it reads and writes <see cref="LastAttemptUtc"/>,
    /// the only one of the two kept in the state file.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? LastAttemptTime
    {
        get => DateTimeOffset.TryParse(LastAttemptUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : null;
        set => LastAttemptUtc = value?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ") ?? "";
    }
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
