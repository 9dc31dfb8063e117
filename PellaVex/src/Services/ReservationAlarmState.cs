namespace PellaVex.Services;

/// <summary>
/// Antal bokningar och larm när serverns högsta sn är ny.
/// Badgen visar antalet tills larmet bekräftats.
/// </summary>
public sealed class ReservationAlarmState
{
    /// <summary>
    /// The first tick only sets the baseline, so bookings already on the server never ring.
    /// </summary>
    private bool _initOnce;
    private int _seenLastSn;
    private int _currentLastSn;
    private int _lastAlarmSn;

    public int Count { get; private set; }

    public int CurrentLastSn => _currentLastSn;

    /// <summary>Ny bokning sedan senaste «Bekräfta».</summary>
    public bool IsAlarmActive =>
        _currentLastSn > 0 && _currentLastSn != _seenLastSn;

    public int BadgeCount => IsAlarmActive ? Count : 0;

    /// <returns>True vid nytt larm.</returns>
    public bool ApplyTick(int count, int lastSn)
    {
        Count = count < 0 ? 0 : count;
        // Negative counts and sns are treated as 0, and an sn of 0 never counts as an alarm.
        _currentLastSn = lastSn < 0 ? 0 : lastSn;

        if (!_initOnce)
        {
            _initOnce = true;
            _seenLastSn = _currentLastSn;
            return false;
        }

        if (!IsAlarmActive) return false;
        // Each new highest sn rings once; later ticks with the same sn keep the badge but return
        // false until ConfirmSeen.
        if (_currentLastSn == _lastAlarmSn) return false;

        _lastAlarmSn = _currentLastSn;
        return true;
    }

    public void ConfirmSeen()
    {
        _seenLastSn = _currentLastSn;
    }
}
