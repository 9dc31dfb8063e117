using PellaVex.Models;

namespace PellaVex.Helpers;

/// <summary>
/// Sizes of the main screen's cards and panels from the window or hall width: plain arithmetic,
/// so every view and view model fits the same way.
/// </summary>
public static class PosLayout
{
    /// <summary>Below this width the dock floats over the hall instead of taking a column.</summary>
    public const double CompactBreakpoint = 1280;
    /// <summary>Up to this width the full-screen layout is always used.</summary>
    public const double FullScreenMaxWidth = 1100;
    /// <summary>One menu card with its gap, in the add-menu workspace.</summary>
    public const double WideMenuCardSlot = 132;

    private const double CardGap = 6;
    private const double TicketCardMinWidth = 190;
    private const double SequenceCardMinWidth = 192;
    private const double SequenceCardRatio = 150.0 / 192.0;
    private const double DockWidth = 420;

    public static bool IsCompactWindow(double width) => width > 0 && width < CompactBreakpoint;

    public static bool UseFullScreenLayout(double width, int layout) =>
        layout == EnumPosScreenLayout.FullScreen || (width > 0 && width <= FullScreenMaxWidth);

    public static double WideDrawerWidth(double width) => Math.Clamp(width * 0.6, DockWidth, Math.Max(DockWidth, width - 80));

    public static CompactTableChrome TableChrome(double width, bool isTableTab, bool isReservationTab,
        bool chromeOpen, bool isAddMenu, bool showMenuPanel)
    {
        if (!IsCompactWindow(width) || !isTableTab || isReservationTab)
            return new CompactTableChrome { HideDockColumn = false, OverlayWidth = DockWidth };
        if (!chromeOpen)
            return new CompactTableChrome { HideDockColumn = true };
        if (!isAddMenu)
            return new CompactTableChrome { HideDockColumn = true, OverlayWidth = DockWidth };
        // The cart strip takes 290 of the workspace when the menu panel shows.
        var menuWidth = WideDrawerWidth(width) - (showMenuPanel ? 290 : 0);
        return new CompactTableChrome
        {
            HideDockColumn = true,
            Workspace = true,
            MenuColumns = Math.Max(1, (int)(menuWidth / WideMenuCardSlot)),
        };
    }

    public static double TableAmountFontSize(double width) => width is > 0 and <= FullScreenMaxWidth ? 14 : 16;

    public static double TableAmount113FontSize(double width) => width is > 0 and <= FullScreenMaxWidth ? 13 : 15;

    public static int TicketColumns(double hallWidth) => Math.Max(1, (int)(hallWidth / TicketCardMinWidth));

    public static double TicketCardWidth(double hallWidth, int columns) => Math.Max(0, hallWidth / Math.Max(1, columns) - CardGap);

    public static int TableSequenceColumns(double hallWidth) => Math.Max(1, (int)(hallWidth / SequenceCardMinWidth));

    public static double TableSequenceCardWidth(double hallWidth, int columns) => Math.Max(0, hallWidth / Math.Max(1, columns) - CardGap);

    public static double TableSequenceCardHeight(double cardWidth) => Math.Round(cardWidth * SequenceCardRatio);

    public static double TableSequencePanelWidth(int columns, double cardWidth) => columns * (cardWidth + CardGap);

    /// <summary>Eight table cards a row on a narrow window.</summary>
    public static (double CardWidth, double Stride, double H) FitNarrowTable(double hallWidth)
    {
        var stride = hallWidth / 8.0;
        var card = Math.Max(0, stride - CardGap);
        return (card, stride, Math.Round(card * 1.1));
    }

    /// <summary>104 at the default hall width of 980, scaled with the hall.</summary>
    public static double TableCompactCardHeight(double hallWidth) => Math.Max(80, Math.Round(hallWidth / 980.0 * 104));

    /// <summary>
    /// Columns of the layout editor, as wide as the floor draws them: 10 for the custom layout,
    /// 4 for the sequence layout.
    /// </summary>
    public static int RelayoutColumns(int layoutMode) => layoutMode == EnumLayout.Custom ? 10 : 4;

    public static int RelayoutFitColumns(double width) => Math.Max(1, (int)(width / 110));

    public static int RelayoutFitRows(double height, double width) => Math.Max(1, (int)(height / 110));

    /// <summary>Height of the picture band on a menu card; none on the customer and tablet menus.</summary>
    public static double MenuImageBand(bool regularChannel, bool customer, bool tablet) =>
        customer || tablet ? 0 : regularChannel ? 72 : 56;
}
