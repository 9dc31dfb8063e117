using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    private SortedDictionary<int, JsonObject>? _staffs;

    /// <summary>
    /// Staff by person id, in the app's PosStaff field names, seeded from seed.json "staffs" on
    /// first use; a resigned member keeps the row with "resigned" set. Call with <see cref="Gate"/> held.
    /// </summary>
    public SortedDictionary<int, JsonObject> Staffs => _staffs ??= new(
        (Seed["staffs"]?.AsArray() ?? new JsonArray())
        .Select(s => s!.DeepClone().AsObject())
        .ToDictionary(s => LocalDataJson.Int(s["person_id"])));

    /// <summary>Each member's stamps of one business day (in, break in/out, out) and the last calc.</summary>
    public Dictionary<(int PersonId, string Day), JsonObject> Attendance { get; } = new();

    /// <summary>The week's schedules text of each member, by the week's Monday (yyyy-MM-dd).</summary>
    public Dictionary<(int PersonId, string StartDay), string> Schedules { get; } = new();

    /// <summary>The week's holiday rates text, by the week's Monday.</summary>
    public Dictionary<string, string> ScheduleRates { get; } = new(StringComparer.Ordinal);

    /// <summary>Enrolled face photos of each member: front, left, right.</summary>
    public Dictionary<int, byte[][]> Faces { get; } = new();
}
