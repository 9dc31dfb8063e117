using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PellaVex.Helpers;

/// <summary>
/// Finger-drag scrolling for touch screens. WPF's own pan
/// (PanningMode=Both) only reacts to stylus or touch input, so a mouse drag on
/// the same screen does nothing. This pans the viewer under pointer, touch and
/// pen. Once a press becomes a drag the viewer owns it: the moves scroll, and
/// the release never reaches the child underneath — so a thumb drag cannot
/// press a row of the grid behind it and, on release, open an order.
/// </summary>
public static class FingerScroll
{
    /// <summary>A press must travel at least this far before it counts as a
    /// drag, so a tap is untouched.</summary>
    public const double Slop = 48;

    /// <summary>
    /// Attached to a ScrollViewer only; setting it on any other element, or setting it to false,
    /// wires nothing.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(FingerScroll),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Turning the property off later does not unhook the handlers added here, and setting it
        // true twice adds a second set of handlers.
        if (d is not ScrollViewer viewer || e.NewValue is not true)
        {
            return;
        }

        // One tracker per viewer keeps the state of a single gesture; it lives on the viewer so
        // the handlers below share it.
        Tracker tracker = new();
        viewer.SetValue(TrackerProperty, tracker);

        // Listen on the viewer with handledEventsToo: the press lands on its
        // content, which may already have marked the event handled.
        viewer.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, args) => Begin(viewer, tracker, args.GetPosition(viewer), args.OriginalSource as DependencyObject)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewMouseMoveEvent,
            new MouseEventHandler((_, args) => Move(viewer, tracker, args.GetPosition(viewer), args)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler((_, args) => End(viewer, tracker, args)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewTouchDownEvent,
            new EventHandler<TouchEventArgs>((_, args) => Begin(viewer, tracker, args.GetTouchPoint(viewer).Position, args.OriginalSource as DependencyObject)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewTouchMoveEvent,
            new EventHandler<TouchEventArgs>((_, args) => Move(viewer, tracker, args.GetTouchPoint(viewer).Position, args)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewTouchUpEvent,
            new EventHandler<TouchEventArgs>((_, args) => End(viewer, tracker, args)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewStylusDownEvent,
            new StylusDownEventHandler((_, args) => Begin(viewer, tracker, args.GetPosition(viewer), args.OriginalSource as DependencyObject)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewStylusMoveEvent,
            new StylusEventHandler((_, args) => Move(viewer, tracker, args.GetPosition(viewer), args)),
            handledEventsToo: true);
        viewer.AddHandler(
            UIElement.PreviewStylusUpEvent,
            new StylusEventHandler((_, args) => End(viewer, tracker, args)),
            handledEventsToo: true);
    }

    private static readonly DependencyProperty TrackerProperty =
        DependencyProperty.RegisterAttached(
            "Tracker",
            typeof(Tracker),
            typeof(FingerScroll));

    /// <summary>
    /// Active means a press this viewer owns is in progress; Dragging means it passed the slop;
    /// Held means this viewer captured the pointer and must release it.
    /// </summary>
    private sealed class Tracker
    {
        public bool Active;
        public bool Dragging;
        public bool Held;
        public bool Horizontal;
        public Point Start;
        public double Origin;
        public double OriginX;
    }

    private static void Begin(ScrollViewer viewer, Tracker tracker, Point position, DependencyObject? source)
    {
        // A second press while one is active, such as a mouse event promoted from the same touch,
        // is ignored so the start point is not reset mid-gesture.
        if (tracker.Active || !OwnsGesture(viewer, source))
        {
            return;
        }

        tracker.Active = true;
        tracker.Dragging = false;
        tracker.Horizontal = false;
        tracker.Start = position;
        // Offsets are remembered at the press so each move scrolls relative to where the gesture
        // began, not by accumulating deltas.
        tracker.Origin = viewer.VerticalOffset;
        tracker.OriginX = viewer.HorizontalOffset;
    }

    /// <summary>
    /// A drag under one of THIS viewer's own scrollers or text boxes belongs to
    /// that inner control. Anything else inside the viewer is still ours.
    /// </summary>
    internal static bool OwnsGesture(ScrollViewer viewer, DependencyObject? source)
    {
        DependencyObject? node = source;
        // Walks up from the hit element; reaching the viewer itself means no inner scroller or
        // text box sits in between.
        for (; node is not null && !ReferenceEquals(node, viewer); node = VisualParents.Parent(node))
        {
            if (node is ScrollViewer or TextBoxBase)
            {
                return false;
            }
        }

        // A null node means the source is not under this viewer at all, so the gesture is not
        // ours.
        return ReferenceEquals(node, viewer);
    }

    private static void Move(ScrollViewer viewer, Tracker tracker, Point position, InputEventArgs args)
    {
        if (!tracker.Active)
        {
            return;
        }

        if (args is MouseEventArgs { StylusDevice: null } mouse && mouse.LeftButton != MouseButtonState.Pressed)
        {
            // The button came up where this viewer never saw the release, so the gesture is over.
            bool held = tracker.Held;
            tracker.Active = false;
            tracker.Dragging = false;
            tracker.Held = false;
            if (held && viewer.IsMouseCaptured)
            {
                viewer.ReleaseMouseCapture();
            }

            return;
        }

        double dy = position.Y - tracker.Start.Y;
        double dx = position.X - tracker.Start.X;

        // Once dragging, every move scrolls even if the pointer comes back inside the slop.
        if (!tracker.Dragging && !IsDrag(dy) && !IsDrag(dx))
        {
            // Still under the slop: leave the event alone so a tap falls
            // through to the button beneath.
            return;
        }

        if (!tracker.Dragging)
        {
            tracker.Dragging = true;
            tracker.Held = true;
            // Only a viewer with no vertical content is steered sideways — a
            // wider row among taller tiles keeps panning vertically.
            tracker.Horizontal = viewer.ScrollableHeight <= 0d && viewer.ScrollableWidth > 0d;
            // Hold the finger, mouse and pen too, so a release that steps off
            // this grid still reaches us as Up rather than a stray click.
            viewer.CaptureMouse();
            Capture(viewer, args);
        }

        if (tracker.Horizontal)
        {
            // A drag to the right moves content right, so the offset decreases: origin 100, dx 60
            // gives offset 40.
            viewer.ScrollToHorizontalOffset(Offset(tracker.OriginX, dx, viewer.ScrollableWidth));
        }
        else
        {
            viewer.ScrollToVerticalOffset(Offset(tracker.Origin, dy, viewer.ScrollableHeight));
        }

        // Marks the move handled so controls under the finger do not see the drag.
        args.Handled = true;
    }

    private static void End(ScrollViewer viewer, Tracker tracker, InputEventArgs args)
    {
        if (!tracker.Active)
        {
            return;
        }

        // State is cleared before anything else, so the next press starts fresh even if releasing
        // capture raises more events.
        bool wasDragging = tracker.Dragging;
        bool held = tracker.Held;
        tracker.Active = false;
        tracker.Dragging = false;
        tracker.Held = false;
        if (!wasDragging)
        {
            // A tap: let it be what it always was.
            return;
        }

        // A settled drag must never turn into a click on whatever is under the
        // finger when it lifts.
        args.Handled = true;
        // Mouse capture is only released if it is still held; capture may already have been lost
        // to another element.
        if (held && viewer.IsMouseCaptured)
        {
            viewer.ReleaseMouseCapture();
        }

        if (held)
        {
            Release(args);
        }
    }

    /// <summary>
    /// Holds the touch or pen device on the viewer for the rest of the gesture,
    /// so its moves and release keep coming back here.
    /// </summary>
    private static void Capture(ScrollViewer viewer, InputEventArgs args)
    {
        // A mouse event can carry a stylus device when it is promoted from pen input, so that
        // device is captured too.
        switch (args)
        {
            case TouchEventArgs touch:
                touch.TouchDevice.Capture(viewer);
                break;
            case StylusEventArgs stylus:
                stylus.StylusDevice.Capture(viewer);
                break;
            case MouseEventArgs mouse:
                mouse.StylusDevice?.Capture(viewer);
                break;
        }
    }

    private static void Release(InputEventArgs args)
    {
        switch (args)
        {
            case TouchEventArgs touch:
                touch.TouchDevice.Capture(null);
                break;
            case StylusEventArgs stylus:
                stylus.StylusDevice.Capture(null);
                break;
            case MouseEventArgs mouse:
                mouse.StylusDevice?.Capture(null);
                break;
        }
    }

    /// <summary>True when a pointer has travelled far enough to be a drag.</summary>
    public static bool IsDrag(double delta) => Math.Abs(delta) >= Slop;

    /// <summary>
    /// Where a drag of <paramref name="delta"/> from <paramref name="origin"/>
    /// leaves a viewer of the given <paramref name="extent"/> — clamped, so the
    /// edges stop instead of bouncing.
    /// </summary>
    public static double Offset(double origin, double delta, double extent)
    {
        // Example: origin 0 with a downward drag of 80 gives -80, which is clamped to 0 at the top
        // edge.
        double target = origin - delta;
        if (target < 0)
        {
            return 0;
        }

        // An extent of 0 or less pins the offset to that extent.
        return target > extent ? extent : target;
    }
}
