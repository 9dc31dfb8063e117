namespace PellaVex.Helpers;

/// <summary>
/// How the main screen's right dock sits on a window too narrow for the classic two columns.
/// </summary>
public sealed class CompactTableChrome
{
    /// <summary>The dock leaves its column and floats over the hall.</summary>
    public bool HideDockColumn { get; init; }
    /// <summary>Width of the floating dock; 0 means closed, or the drawer width in workspace mode.</summary>
    public double OverlayWidth { get; init; }
    /// <summary>The dock opens as a wide add-menu workspace.</summary>
    public bool Workspace { get; init; }
    public int MenuColumns { get; init; }
}
