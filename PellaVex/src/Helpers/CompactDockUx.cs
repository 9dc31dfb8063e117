namespace PellaVex.Helpers;

// The compact dock collapses only when no cart change is pending and the
// click did not land on one of its buttons.
public static class CompactDockUx
{
    /// <summary>
    /// Example: a pending cart keeps the dock open even for a click outside its buttons.
    /// </summary>
    public static bool ShouldCollapse(bool cartPending, bool hitButton) => !cartPending && !hitButton;
}
