/*
 * Turns presses on the category strip's ScrollViewer into horizontal drag-scrolling for mouse,
 * touch and stylus, and maps the mouse wheel to horizontal scrolling. Each device's down, move and
 * up handlers feed BeginCategory, MoveCategory and EndCategory, which share the _category fields.
 * _categoryPointer records which device owns the gesture. A press arms the drag, and the drag
 * starts only after the pointer travels CategoryDragThreshold horizontally. Once dragging, the
 * device is captured and the release is marked handled, so the item under the pointer does not
 * also get a click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PellaVex.Views;

public partial class MainPosView
{
    /// <summary>
    /// Marking the request handled stops a focused or selected child from scrolling the strip to
    /// itself, so the offset stays where the user dragged it.
    /// </summary>
    void OnCategoryBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        e.Handled = true;
    }

    void OnCategoryMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With nothing to scroll, the event stays unhandled and can bubble on to an outer
        // scroller.
        if (sender is not ScrollViewer { ScrollableWidth: > 0 } scroller)
        {
            return;
        }
        // The wheel delta is subtracted from the horizontal offset, so one notch up (Delta +120)
        // moves the strip 120 units to the left.
        scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    void OnCategoryPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // While a touch or stylus gesture owns the strip, mouse presses promoted from it are
        // ignored, so they cannot restart the gesture as a mouse drag.
        if (_categoryPointer is CategoryPointer.Touch or CategoryPointer.Stylus
            || sender is not ScrollViewer scroller)
        {
            return;
        }
        BeginCategory(scroller, e.GetPosition(scroller), CategoryPointer.Mouse);
    }

    void OnCategoryPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Only a mouse gesture with the left button still down drives the drag.
        if (_categoryPointer != CategoryPointer.Mouse || sender is not ScrollViewer scroller
            || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        MoveCategory(scroller, e.GetPosition(scroller), e);
    }

    void OnCategoryPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer scroller)
        {
            return;
        }
        if (_categoryPointer == CategoryPointer.Mouse)
        {
            EndCategory(scroller, e, false);
        }
        else if (_categorySwallowClick)
        {
            e.Handled = true;
        }
    }

    void OnCategoryPreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (sender is not ScrollViewer scroller)
        {
            return;
        }
        // A touch press always starts a new gesture and replaces any mouse gesture in progress.
        BeginCategory(scroller, e.GetTouchPoint(scroller).Position, CategoryPointer.Touch);
    }

    void OnCategoryPreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (_categoryPointer != CategoryPointer.Touch || sender is not ScrollViewer scroller)
        {
            return;
        }
        MoveCategory(scroller, e.GetTouchPoint(scroller).Position, e);
    }

    void OnCategoryPreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (sender is ScrollViewer scroller)
        {
            EndCategory(scroller, e, false);
        }
    }

    void OnCategoryTouchLeave(object sender, TouchEventArgs e)
    {
        // Leaving the strip ends only a touch gesture; other devices keep theirs.
        if (_categoryPointer == CategoryPointer.Touch && sender is ScrollViewer scroller)
        {
            EndCategory(scroller, e, false);
        }
    }

    void OnCategoryPreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        if (sender is not ScrollViewer scroller)
        {
            return;
        }
        BeginCategory(scroller, e.GetPosition(scroller), CategoryPointer.Stylus);
    }

    void OnCategoryPreviewStylusMove(object sender, StylusEventArgs e)
    {
        if (_categoryPointer != CategoryPointer.Stylus || sender is not ScrollViewer scroller)
        {
            return;
        }
        MoveCategory(scroller, e.GetPosition(scroller), e);
    }

    void OnCategoryPreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (sender is ScrollViewer scroller)
        {
            EndCategory(scroller, e, false);
        }
    }

    void OnCategoryStylusLeave(object sender, StylusEventArgs e)
    {
        if (_categoryPointer == CategoryPointer.Stylus && sender is ScrollViewer scroller)
        {
            EndCategory(scroller, e, false);
        }
    }

    void OnCategoryLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sender is ScrollViewer scroller)
        {
            // Capture is already gone, so EndCategory skips releasing it. Releasing capture at a
            // normal end also raises this event, and the nested reset leaves the same state.
            EndCategory(scroller, e, true);
        }
    }

    void OnCategoryLostTouchCapture(object sender, TouchEventArgs e)
    {
        if (sender is ScrollViewer scroller)
        {
            EndCategory(scroller, e, true);
        }
    }

    void OnCategoryLostStylusCapture(object sender, StylusEventArgs e)
    {
        if (sender is ScrollViewer scroller)
        {
            EndCategory(scroller, e, true);
        }
    }

    void BeginCategory(ScrollViewer scroller, System.Windows.Point point, CategoryPointer pointer)
    {
        // With no scrollable width nothing is armed, so presses pass through as ordinary clicks.
        if (scroller.ScrollableWidth <= 0)
        {
            _categoryPointer = CategoryPointer.None;
            _categoryDragArmed = false;
            _categorySwallowClick = false;
            return;
        }
        _categoryPointer = pointer;
        _categoryDragArmed = true;
        _categoryDragging = false;
        _categorySwallowClick = false;
        // The press position and starting offset are kept so every move is measured from the
        // press, not from the previous move.
        _categoryDragStart = point;
        _categoryScrollStart = scroller.HorizontalOffset;
    }

    void MoveCategory(ScrollViewer scroller, System.Windows.Point point, InputEventArgs e)
    {
        if (!_categoryDragArmed)
        {
            return;
        }
        var dx = point.X - _categoryDragStart.X;
        // The threshold applies only before the drag starts. Example: press at X=100 with offset
        // 50. A move to X=115 (dx 15) does nothing. At X=130 (dx 30) the drag starts and the
        // offset becomes 50-30=20. Moving back to X=110 then gives offset 40, even though dx is
        // only 10.
        if (!_categoryDragging && Math.Abs(dx) < CategoryDragThreshold)
        {
            return;
        }
        if (!_categoryDragging)
        {
            _categoryDragging = true;
            // Capture keeps moves flowing to the scroller when the pointer leaves it.
            _categorySwallowClick = true;
            CaptureCategory(scroller, e);
        }
        scroller.ScrollToHorizontalOffset(_categoryScrollStart - dx);
        e.Handled = true;
    }

    void EndCategory(ScrollViewer scroller, InputEventArgs e, bool lostCapture)
    {
        // The swallow flag is not cleared here; BeginCategory clears it on the next press.
        if (_categorySwallowClick)
        {
            e.Handled = true;
        }
        if (!lostCapture)
        {
            ReleaseCategory(scroller, e);
        }
        _categoryDragArmed = false;
        _categoryDragging = false;
        _categoryPointer = CategoryPointer.None;
    }

    static void CaptureCategory(ScrollViewer scroller, InputEventArgs e)
    {
        // The event args type selects the device to capture. Any args other than touch or stylus
        // capture the mouse.
        switch (e)
        {
            case TouchEventArgs touch:
                touch.TouchDevice.Capture(scroller);
                break;
            case StylusEventArgs stylus:
                stylus.StylusDevice.Capture(scroller);
                break;
            default:
                scroller.CaptureMouse();
                break;
        }
    }

    static void ReleaseCategory(ScrollViewer scroller, InputEventArgs e)
    {
        switch (e)
        {
            // Capture is released only when this scroller holds it, so a capture taken by another
            // element is left alone.
            case TouchEventArgs touch when touch.TouchDevice.Captured == scroller:
                touch.TouchDevice.Capture(null);
                break;
            case StylusEventArgs stylus when stylus.StylusDevice.Captured == scroller:
                stylus.StylusDevice.Capture(null);
                break;
            default:
                if (scroller.IsMouseCaptured)
                {
                    scroller.ReleaseMouseCapture();
                }
                break;
        }
    }
}
