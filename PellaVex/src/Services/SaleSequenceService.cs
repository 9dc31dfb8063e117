/*
 * Hands out sale numbers that rise by one under a lock. Seed starts from the larger of the two
 * last sequences, so GetNext returns 58 after seeding with 41 and 57.
 */
using PellaVex.Helpers;

namespace PellaVex.Services;

public sealed class SaleSequenceService
{
    private readonly object _gate = new();
    private int _sequence;

    public int Current { get { lock (_gate) return _sequence; } }
    public void Set(int sequence) { lock (_gate) _sequence = sequence; }

    public void Seed(int lastLocalSequence, int lastResourceSequence = 0)
    {
        // Taking the maximum keeps a lagging source from reissuing a number.
        var seeded = Math.Max(lastLocalSequence, lastResourceSequence);
        Set(seeded);
        AppLog.Info($"[Sale] Sequence seeded lastLocal={lastLocalSequence} lastResource={lastResourceSequence} current={seeded}");
    }

    public int GetNext()
    {
        lock (_gate)
        {
            _sequence++;
            return _sequence;
        }
    }
}
