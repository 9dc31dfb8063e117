using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PellaVex.Helpers;

/// <summary>
/// A two-column option row holding a checkbox or toggle on the right and its
/// text on the left. WPF gives every control a default HorizontalAlignment of
/// Stretch, so each switch stretches across the whole row and bunches against
/// its text instead of sitting on the right.
/// </summary>
public static class OptionRow
{
    public static readonly DependencyProperty AlignToggleProperty =
        DependencyProperty.RegisterAttached(
            "AlignToggle",
            typeof(bool),
            typeof(OptionRow),
            new PropertyMetadata(false, OnAlignToggleChanged));

    public static void SetAlignToggle(DependencyObject element, bool value)
        => element.SetValue(AlignToggleProperty, value);

    public static bool GetAlignToggle(DependencyObject element)
        => (bool)element.GetValue(AlignToggleProperty);

    private static void OnAlignToggleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Grid grid || e.NewValue is not true)
        {
            return;
        }

        // Before load the children may not be in place yet, so a grid that is not loaded is
        // realigned on Loaded.
        if (grid.IsLoaded)
        {
            Realign(grid);
            return;
        }

        // The handler stays subscribed, so the row is realigned on every Loaded event.
        grid.Loaded += (_, _) => Realign(grid);
    }

    private static void Realign(Grid grid)
    {
        // The grid may arrive with any amount of column/row markup. A switch
        // pinned to the right beside left-aligned text only reads as one row if
        // every option shares a single two-column (text, control) layout.
        if (grid.ColumnDefinitions.Count != 2)
        {
            grid.ColumnDefinitions.Clear();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 52 });
        }

        foreach (UIElement child in grid.Children)
        {
            // Every child is reassigned, so a column set in markup is overridden.
            Grid.SetColumn(child, PinsRight(child) ? 1 : 0);
        }
    }

    private static bool PinsRight(UIElement child)
        => child is CheckBox || (child is ToggleButton and not RadioButton) || (child is FrameworkElement { HorizontalAlignment: HorizontalAlignment.Right });
}
