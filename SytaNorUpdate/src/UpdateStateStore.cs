using System.Text.Json;

namespace SytaNorUpdate;

public static class UpdateStateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A missing, unreadable or malformed state file yields a fresh empty state, never an
    /// exception.
    /// </summary>
    public static UpdateState Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(path)) ?? new UpdateState()
                : new UpdateState();
        }
        catch
        {
            return new UpdateState();
        }
    }

    public static void MarkFailed(string path, string version)
    {
        var state = Load(path);
        // A null version is stored as empty, which the policy reads as no failure on record.
        state.LastFailedVersion = version ?? "";
        state.LastAttemptUtc = Stamp();
        Save(path, state);
    }

    public static void MarkSucceeded(string path)
    {
        var state = Load(path);
        state.LastFailedVersion = "";
        state.LastAttemptUtc = Stamp();
        Save(path, state);
    }

    public static void Save(string path, UpdateState state)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writes to a side file and then moves it over the target, so a crash mid-write leaves the
        // old state file whole.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Second precision in UTC with a Z suffix, which IsRecentFailure parses back as universal
    /// time.
    /// </summary>
    private static string Stamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
}
