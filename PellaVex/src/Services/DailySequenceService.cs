using System.Text.Json;
using PellaVex.Helpers;

namespace PellaVex.Services;

/// <summary>
/// Daily numbers for orders and tickets: one counter per kind (EnumDailySequenceType), starting
/// at 1 each new day, kept in daily-sequence.json so a restart goes on counting.
/// </summary>
public sealed class DailySequenceService
{
    private const string FileName = "daily-sequence.json";
    private readonly object _gate = new();

    public int Issue(string kind)
    {
        lock (_gate)
        {
            var path = AppPaths.GetFile(FileName);
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var state = Load(path);
            if (state.Day != today)
                state = new SequenceFile { Day = today };
            state.Counters.TryGetValue(kind, out var last);
            state.Counters[kind] = last + 1;
            try
            {
                AppPaths.EnsureDirectory();
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(state));
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[DailySequence] save failed: " + ex.Message);
            }
            return last + 1;
        }
    }

    private static SequenceFile Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<SequenceFile>(File.ReadAllText(path)) ?? new SequenceFile();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[DailySequence] load failed: " + ex.Message);
        }
        return new SequenceFile();
    }

    private sealed class SequenceFile
    {
        public string Day { get; set; } = "";
        public Dictionary<string, int> Counters { get; set; } = new();
    }
}
