using System.Windows;
using System.Windows.Controls;

namespace PellaVex.Helpers;

/// <summary>
/// Holds a menu picture in a square as wide as the card, so pictures of any shape line up; the
/// order view collapses it when the picture fails to load.
/// </summary>
public sealed class SquareViewport : Decorator
{
    protected override Size MeasureOverride(Size constraint)
    {
        var side = !double.IsInfinity(constraint.Width) ? constraint.Width
            : !double.IsInfinity(constraint.Height) ? constraint.Height
            : 0;
        Child?.Measure(new Size(side, side));
        return new Size(side, side);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var side = Math.Min(arrangeSize.Width, arrangeSize.Height);
        Child?.Arrange(new Rect((arrangeSize.Width - side) / 2, (arrangeSize.Height - side) / 2, side, side));
        return arrangeSize;
    }
}
