/*
 * Sizes and centres the relayout dialog against its owner window, and keeps the grid's column
 * stride in step with the layout area's width. On load, FitToOwner picks a size from the owner's
 * size, or from the work area when that is unavailable. On each layout resize, custom layouts are
 * first padded to the row count FloorRows derives from the main POS table viewport, and then the
 * stride properties are recomputed from the view model's column count. The view model closes the
 * dialog through RequestClose, whose flag becomes the DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class RelayoutWindow : Window
{
    /// <summary>
    /// Width given to each column; it stays at 96 until a usable layout width arrives.
    /// </summary>
    public static readonly DependencyProperty SlotStrideProperty =
        DependencyProperty.Register(nameof(SlotStride), typeof(double), typeof(RelayoutWindow), new PropertyMetadata(96d));

    public static readonly DependencyProperty LayoutViewportProperty =
        DependencyProperty.Register(nameof(LayoutViewport), typeof(double), typeof(RelayoutWindow), new PropertyMetadata(900d));

    public static readonly DependencyProperty SlotButtonWidthProperty =
        DependencyProperty.Register(nameof(SlotButtonWidth), typeof(double), typeof(RelayoutWindow), new PropertyMetadata(90d));

    public double SlotStride
    {
        get => (double)GetValue(SlotStrideProperty);
        set => SetValue(SlotStrideProperty, value);
    }

    public double LayoutViewport
    {
        get => (double)GetValue(LayoutViewportProperty);
        set => SetValue(LayoutViewportProperty, value);
    }

    public double SlotButtonWidth
    {
        get => (double)GetValue(SlotButtonWidthProperty);
        set => SetValue(SlotButtonWidthProperty, value);
    }

    public RelayoutWindow(RelayoutViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            FitToOwner(viewModel);
        };
        viewModel.RequestClose += accepted =>
        {
            DialogResult = accepted;
            Close();
        };
    }

    /// <summary>Size to a share of the owner window so large layouts fit with scroll.</summary>
    private void FitToOwner(RelayoutViewModel viewModel)
    {
        // A null Owner makes the lifted comparison false, so the work area is used; the same
        // happens while the owner reports zero size.
        var parentW = Owner?.ActualWidth > 0
            ? Owner.ActualWidth
            : SystemParameters.WorkArea.Width;
        var parentH = Owner?.ActualHeight > 0
            ? Owner.ActualHeight
            : SystemParameters.WorkArea.Height;

        // Custom layouts get a larger share: a 1920×1080 owner gives 1766×929, which clamps to
        // 1680×920; the other branch gives 1190×842, which clamps to 1100×800.
        if (viewModel.IsCustomLayout)
        {
            Width = Math.Clamp(parentW * 0.92, 1100, 1680);
            Height = Math.Clamp(parentH * 0.86, 720, 920);
        }
        else
        {
            Width = Math.Clamp(parentW * 0.62, 880, 1100);
            Height = Math.Clamp(parentH * 0.78, 640, 800);
        }

        // Centres within the parent span, offset by the owner's or the work area's top-left
        // corner.
        Left = (parentW - Width) / 2 + (Owner?.Left ?? SystemParameters.WorkArea.Left);
        Top = (parentH - Height) / 2 + (Owner?.Top ?? SystemParameters.WorkArea.Top);
    }

    /// <summary>Keeps custom canvas edges flush with the viewport (same stride as pad/trim).</summary>
    private void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A column count below 1 returns early, which also keeps the division below from dividing
        // by zero.
        if (DataContext is not RelayoutViewModel viewModel || viewModel.ColumnCount < 1)
        {
            return;
        }

        // Sizes of 1 or less are ignored, so the previous stride values stay.
        if (e.NewSize.Width <= 1)
        {
            return;
        }

        LayoutViewport = e.NewSize.Width;
        if (viewModel.IsCustomLayout)
        {
            viewModel.PadToScreenRows(FloorRows());
        }

        // Floored so the columns fit the width: 900 over 8 columns gives 112 and buttons of 106,
        // while 900 over 20 columns gives 45 and buttons at the 48 minimum.
        var stride = Math.Floor(e.NewSize.Width / viewModel.ColumnCount);
        SlotStride = Math.Max(1, stride);
        SlotButtonWidth = Math.Max(48, SlotStride - 6);
    }

    private int FloorRows()
    {
        double viewportW = 0, viewportH = 0;
        if (Owner is not null)
        {
            var pos = FindChild<MainPosView>(Owner);
            if (pos is not null)
            {
                (viewportW, viewportH) = pos.CustomTableViewport();
            }
        }

        // When no MainPosView is found, both values stay 0, so an estimate from the owner or work
        // area is used; the helper takes the height first.
        if (viewportW < 40 || viewportH < 40)
        {
            var parentW = Owner?.ActualWidth > 0
                ? Owner.ActualWidth
                : SystemParameters.WorkArea.Width;
            var parentH = Owner?.ActualHeight > 0
                ? Owner.ActualHeight
                : SystemParameters.WorkArea.Height;
            viewportW = Math.Max(0, parentW - 350 - 20);
            viewportH = Math.Max(0, parentH - 160);
        }

        return PosLayout.RelayoutFitRows(viewportH, viewportW);
    }

    /// <summary>
    /// Depth-first search that tests each child before its descendants and returns the first match,
    /// or null when none exists.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindChild<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }
}
