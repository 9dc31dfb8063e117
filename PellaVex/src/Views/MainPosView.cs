/*
 * Declares the state shared across the MainPosView partial class. This covers the category-drag
 * fields, the full-screen order flags, the timers and event sources hooked in the constructor, and
 * the dependency properties through which the layout code publishes sizes and mode flags.
 * ApplyMenuLayout and ApplyReservationSplit write most of these properties. The two Full flags
 * have private setters and are written only in ApplyFullScreenSplit. CustomTableViewport gives
 * callers the current table area size, falling back to the last values ApplyMenuLayout cached.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class MainPosView : UserControl
{
    /// <summary>
    /// Names the device that owns the current category drag; the value is None when no gesture is
    /// active.
    /// </summary>
    enum CategoryPointer { None, Mouse, Touch, Stylus }
    /// <summary>
    /// The property-change source and view model currently subscribed by HookReservationSplit. They
    /// are kept so the handlers can be removed when DataContext changes or the view unloads.
    /// </summary>
    INotifyPropertyChanged? _splitSource;
    MainPosViewModel? _orderVm;
    /// <summary>
    /// The window whose SizeChanged is subscribed; it is null when detached.
    /// </summary>
    Window? _hostWindow;
    /// <summary>
    /// One-shot timers: a single press opens the compact receipt after 400 ms. The full order timer
    /// waits slightly longer than the system double-click time.
    /// </summary>
    readonly DispatcherTimer _compactOpenTimer;
    readonly DispatcherTimer _fullOrderTimer;
    /// <summary>
    /// The requested open state of the full order. ApplyFullScreenSplit copies it to
    /// FullOrderActive and clears it when the layout or selection no longer allows it.
    /// </summary>
    bool _fullOrderOpen;
    /// <summary>
    /// The table id for a deferred full-order open; zero means none is pending.
    /// </summary>
    int _pendingFullOrderTableId;
    /// <summary>
    /// Set when the compact chrome opens from closed, so PlaceCompactDock slides the dock in once.
    /// </summary>
    bool _dockSlideArmed;
    /// <summary>
    /// Records whether the last PlaceCompactDock call used the workspace placement; the slide plays
    /// only on entering it.
    /// </summary>
    bool _wasWorkspace;
    /// <summary>
    /// Re-entry guard for ApplyReservationSplit.
    /// </summary>
    bool _applyingSplit;
    /// <summary>
    /// The pointer position and horizontal offset captured at the press; each move is measured
    /// against them.
    /// </summary>
    System.Windows.Point _categoryDragStart;
    double _categoryScrollStart;
    /// <summary>
    /// Armed is set after a press on a scrollable strip, and Dragging once movement passes the
    /// threshold. SwallowClick makes the release after a drag get consumed.
    /// </summary>
    bool _categoryDragArmed;
    bool _categoryDragging;
    bool _categorySwallowClick;
    CategoryPointer _categoryPointer;
    /// <summary>
    /// The horizontal travel, in device-independent units, before a press becomes a drag.
    /// </summary>
    const double CategoryDragThreshold = 24;
    /// <summary>
    /// The table and press position recorded by a full-layout press, consumed by the next mouse-up.
    /// </summary>
    FullOpenArm? _fullOpenArm;

    /// <summary>
    /// The menu grid column count. ApplyMenuLayout overwrites the default of 3 from the current
    /// chrome.
    /// </summary>
    public static readonly DependencyProperty MenuColumnsProperty =
        DependencyProperty.Register(
            nameof(MenuColumns),
            typeof(int),
            typeof(MainPosView),
            new PropertyMetadata(3));

    public static readonly DependencyProperty ManagementMenuOpenProperty =
        DependencyProperty.Register(
            nameof(ManagementMenuOpen),
            typeof(bool),
            typeof(MainPosView),
            new PropertyMetadata(false));

    /// <summary>
    /// Ticket and table card sizes are derived from the table column width in ApplyMenuLayout.
    /// These defaults apply until the column has been measured.
    /// </summary>
    public static readonly DependencyProperty TicketColumnsProperty =
        DependencyProperty.Register(
            nameof(TicketColumns),
            typeof(int),
            typeof(MainPosView),
            new PropertyMetadata(4));

    public static readonly DependencyProperty TicketCardWidthProperty =
        DependencyProperty.Register(
            nameof(TicketCardWidth),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(190d));

    public static readonly DependencyProperty TableCardWidthProperty =
        DependencyProperty.Register(
            nameof(TableCardWidth),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(192d));

    public static readonly DependencyProperty TableCardHeightProperty =
        DependencyProperty.Register(
            nameof(TableCardHeight),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(150d));

    public static readonly DependencyProperty TableCompactHeightProperty =
        DependencyProperty.Register(
            nameof(TableCompactHeight),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(104d));

    /// <summary>
    /// The compact card width and stride stay 0 until ApplyMenuLayout measures the table column.
    /// </summary>
    public static readonly DependencyProperty TableCompactCardWidthProperty =
        DependencyProperty.Register(
            nameof(TableCompactCardWidth),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(0d));

    public static readonly DependencyProperty TableCompactStrideProperty =
        DependencyProperty.Register(
            nameof(TableCompactStride),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(0d));

    public static readonly DependencyProperty TableAmountFontSizeProperty =
        DependencyProperty.Register(
            nameof(TableAmountFontSize),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(16d));

    public static readonly DependencyProperty TableAmount113FontSizeProperty =
        DependencyProperty.Register(
            nameof(TableAmount113FontSize),
            typeof(double),
            typeof(MainPosView),
            new PropertyMetadata(15d));

    /// <summary>
    /// True while the compact dock is collapsed over the table hall. It is set by
    /// ApplyReservationSplit and ApplyFullScreenSplit.
    /// </summary>
    public static readonly DependencyProperty CompactDockCollapsedProperty =
        DependencyProperty.Register(
            nameof(CompactDockCollapsed),
            typeof(bool),
            typeof(MainPosView),
            new PropertyMetadata(false));

    /// <summary>
    /// OpenCompactReceipt sets this flag. CollapseCompactDock, the full layout, and growing out of
    /// the compact window range clear it.
    /// </summary>
    public static readonly DependencyProperty CompactChromeOpenProperty =
        DependencyProperty.Register(
            nameof(CompactChromeOpen),
            typeof(bool),
            typeof(MainPosView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsCompactLayoutProperty =
        DependencyProperty.Register(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(MainPosView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty DockIsCompactProperty =
        DependencyProperty.Register(
            nameof(DockIsCompact),
            typeof(bool),
            typeof(MainPosView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty FullTableActiveProperty =
        DependencyProperty.Register(
            nameof(FullTableActive),
            typeof(bool),
            typeof(MainPosView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty FullOrderActiveProperty =
        DependencyProperty.Register(
            nameof(FullOrderActive),
            typeof(bool),
            typeof(MainPosView),
            new PropertyMetadata(false));

    /// <summary>
    /// Written only in ApplyFullScreenSplit, together with FullOrderActive.
    /// </summary>
    public bool FullTableActive
    {
        get => (bool)GetValue(FullTableActiveProperty);
        private set => SetValue(FullTableActiveProperty, value);
    }

    public bool FullOrderActive
    {
        get => (bool)GetValue(FullOrderActiveProperty);
        private set => SetValue(FullOrderActiveProperty, value);
    }

    public int MenuColumns
    {
        get => (int)GetValue(MenuColumnsProperty);
        set => SetValue(MenuColumnsProperty, value);
    }

    public bool ManagementMenuOpen
    {
        get => (bool)GetValue(ManagementMenuOpenProperty);
        set => SetValue(ManagementMenuOpenProperty, value);
    }

    public int TicketColumns
    {
        get => (int)GetValue(TicketColumnsProperty);
        set => SetValue(TicketColumnsProperty, value);
    }

    public double TicketCardWidth
    {
        get => (double)GetValue(TicketCardWidthProperty);
        set => SetValue(TicketCardWidthProperty, value);
    }

    public double TableCardWidth
    {
        get => (double)GetValue(TableCardWidthProperty);
        set => SetValue(TableCardWidthProperty, value);
    }

    public double TableCardHeight
    {
        get => (double)GetValue(TableCardHeightProperty);
        set => SetValue(TableCardHeightProperty, value);
    }

    public double TableCompactHeight
    {
        get => (double)GetValue(TableCompactHeightProperty);
        set => SetValue(TableCompactHeightProperty, value);
    }

    public double TableCompactCardWidth
    {
        get => (double)GetValue(TableCompactCardWidthProperty);
        set => SetValue(TableCompactCardWidthProperty, value);
    }

    public double TableCompactStride
    {
        get => (double)GetValue(TableCompactStrideProperty);
        set => SetValue(TableCompactStrideProperty, value);
    }

    public double TableAmountFontSize
    {
        get => (double)GetValue(TableAmountFontSizeProperty);
        set => SetValue(TableAmountFontSizeProperty, value);
    }

    public double TableAmount113FontSize
    {
        get => (double)GetValue(TableAmount113FontSizeProperty);
        set => SetValue(TableAmount113FontSizeProperty, value);
    }

    public bool IsCompactLayout
    {
        get => (bool)GetValue(IsCompactLayoutProperty);
        set => SetValue(IsCompactLayoutProperty, value);
    }

    public bool DockIsCompact
    {
        get => (bool)GetValue(DockIsCompactProperty);
        set => SetValue(DockIsCompactProperty, value);
    }

    public bool CompactChromeOpen
    {
        get => (bool)GetValue(CompactChromeOpenProperty);
        set => SetValue(CompactChromeOpenProperty, value);
    }

    public bool CompactDockCollapsed
    {
        get => (bool)GetValue(CompactDockCollapsedProperty);
        set => SetValue(CompactDockCollapsedProperty, value);
    }

    /// <summary>
    /// The last hall width and scroller height cached by ApplyMenuLayout, used when the live
    /// controls have not been measured.
    /// </summary>
    public double CustomTableInnerWidth { get; private set; }

    public double CustomTableHeight { get; private set; }

    public (double Width, double Height) CustomTableViewport()
    {
        // The width subtracts the same 20-unit inset that ApplyMenuLayout uses, so a column 820
        // wide gives 800. At 20 or less the cached width is used.
        var w = TableColumn is { ActualWidth: > 20 } col
            ? col.ActualWidth - 20
            : CustomTableInnerWidth;
        // The height falls back to the cached value until the scroller has been laid out.
        var h = TableScroller is { ActualHeight: > 0 } s
            ? s.ActualHeight
            : CustomTableHeight;
        return (w, h);
    }
}
