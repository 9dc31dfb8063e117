using PellaVex.Models;

namespace PellaVex.Helpers;

/// <summary>Pure rules behind the Full Screen slot flow.</summary>
public static class FullScreenOrderUx
{
    /// <param name="slotEmpty">No people in the slot's table.</param>
    /// <param name="wasMoving">The pointer travelled since the press (a touch-scroll).</param>
    /// <param name="hitButton">The press landed on a drop or list button.</param>
    public static bool ShouldOpenOrder(bool slotEmpty, bool wasMoving, bool hitButton)
        => !slotEmpty && !wasMoving && !hitButton;

    /// <summary>
    /// Only a table status of 1 blocks the double-click; every other status
    /// opens the order.
    /// </summary>
    public static bool DoubleClickOpensOrder(int tableStatus) => tableStatus != EnumTableStatus.Ordered;

    /// <summary>Leaving an order: busy wins every guard, then unconfirmed lines
    /// ask to be discarded, then unsent changes must be sent first. Otherwise
    /// the order just leaves.</summary>
    public static FullOrderLeave Leave(bool busy, bool hasUnconfirmedLines, bool hasUnsentChanges)
    {
        // The order of checks is the priority: busy wins even when there are unconfirmed lines or
        // unsent changes.
        if (busy)
        {
            return FullOrderLeave.Busy;
        }

        if (hasUnconfirmedLines)
        {
            return FullOrderLeave.AskDiscard;
        }

        return hasUnsentChanges ? FullOrderLeave.MustSend : FullOrderLeave.Leave;
    }
}
