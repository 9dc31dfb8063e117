/*
 * Init-only status snapshot: success flag, optional error, last-check time string and failure
 * streak.
 */
namespace PellaVex.Services;

public sealed class LanProbeStatus
{
    public bool Ok { get; init; }

    public string? Error { get; init; }

    public string LastCheckedAt { get; init; } = "";

    public int ConsecutiveFailures { get; init; }
}
