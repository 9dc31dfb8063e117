using System.Text.Json.Nodes;

namespace PosApiServer;

public sealed partial class StubStore
{
    private int _lastReservationSn;

    /// <summary>
    /// Reservations by sn, in the field names of /Reservation/day; a deleted one stays with
    /// "deleted" = 1, so sns are never reused.
    /// </summary>
    public SortedDictionary<int, JsonObject> Reservations { get; } = new();

    /// <summary>The highest sn handed out; the app's alarm rings when it grows.</summary>
    public int LastReservationSn => _lastReservationSn;

    public int NextReservationSn() => ++_lastReservationSn;

    /// <summary>seed.json "reservation": enabled, defaultDurationMinutes, slotMinutes, tables per area.</summary>
    public JsonObject ReservationOption => Seed["reservation"]?.AsObject() ?? new JsonObject();
}
