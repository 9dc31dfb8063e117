/*
 * Dialog that lets the user compose order items through an OrderComposerViewModel, with most logic
 * delegated to the model's commands. Button handlers find the row they act on from the clicked
 * element's DataContext and pass it to the matching command. Add builds the items and closes only
 * when at least one was produced, leaving them in Result. The window size depends on whether the
 * model shows a side panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class OrderComposerWindow : Window
{
    public IReadOnlyList<PosOrderItem>? Result { get; private set; }

    public OrderComposerWindow(OrderComposerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Each dimension is the work area minus a 48-pixel margin, clamped to a range. For
        // example, a 1920-wide area gives 1872, and Min(1080, Max(640, 1872)) = 1080; a 600-wide
        // area gives 552, which is raised to 640.
        var workArea = SystemParameters.WorkArea;
        if (viewModel.HasSidePanel)
        {
            Width = Math.Min(1080, Math.Max(640, workArea.Width - 48));
            Height = Math.Min(720, Math.Max(520, workArea.Height - 48));
            // The side column takes 1.6 star shares of the width here; in the else branch a zero
            // width hides it entirely.
            ComposerSideCol.Width = new GridLength(1.6, GridUnitType.Star);
        }
        else
        {
            Width = Math.Min(480, Math.Max(380, workArea.Width - 48));
            Height = Math.Min(640, Math.Max(480, workArea.Height - 48));
            ComposerSideCol.Width = new GridLength(0);
        }
    }

    private void OnEditMemo(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not OrderComposerViewModel vm)
            return;
        vm.EditMemoCommand.Execute(null);
        // Focus and caret placement are queued on the dispatcher to run after the current input
        // handling finishes. The caret then lands after the last character of the memo text.
        Dispatcher.BeginInvoke(() =>
        {
            MemoEditor.Focus();
            MemoEditor.CaretIndex = MemoEditor.Text.Length;
        });
    }

    private void OnMemoClear(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm)
            vm.ClearMemoDraftCommand.Execute(null);
        // Focus goes back to the editor whether or not the DataContext matched.
        MemoEditor.Focus();
    }

    private void OnMemoBackdrop(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm)
            vm.CancelMemoCommand.Execute(null);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderComposerViewModel vm)
            return;
        Result = vm.BuildItems();
        // A null or empty list leaves the window open with no result, but Result keeps whatever
        // BuildItems returned.
        if (Result == null || Result.Count == 0)
            return;
        DialogResult = true;
        Close();
    }

    private void OnQtyPreviewDown(object sender, MouseButtonEventArgs e)
    {
        // The mouse press is marked handled and Click is raised at once. Quantity buttons
        // therefore act on press rather than on release.
        e.Handled = true;
        if (sender is Button button)
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
    }

    private void OnPlusSelectionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm && Row<SelectionRow>(sender) is { } row)
            vm.PlusSelectionCommand.Execute(row);
    }

    private void OnMinusSelectionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm && Row<SelectionRow>(sender) is { } row)
            vm.MinusSelectionCommand.Execute(row);
    }

    private void OnPlusOptionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm && Row<OptionQtyRow>(sender) is { } row)
            vm.PlusOptionCommand.Execute(row);
    }

    private void OnMinusOptionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm && Row<OptionQtyRow>(sender) is { } row)
            vm.MinusOptionCommand.Execute(row);
    }

    private void OnPlusAddonClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm && Row<AddonRowVm>(sender) is { } row)
            vm.PlusAddonCommand.Execute(row);
    }

    private void OnMinusAddonClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm && Row<AddonRowVm>(sender) is { } row)
            vm.MinusAddonCommand.Execute(row);
    }

    private void OnPlusQtyClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm)
            vm.PlusQtyCommand.Execute(null);
    }

    private void OnMinusQtyClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm)
            vm.MinusQtyCommand.Execute(null);
    }

    private void OnFlavorClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderComposerViewModel vm && Row<FlavorRow>(sender) is { } row)
            vm.ToggleFlavorCommand.Execute(row);
    }

    /// <summary>
    /// Returns the sender's DataContext when it is a T, otherwise null. Each row handler does
    /// nothing for clicks on elements not bound to a row of its type.
    /// </summary>
    private static T? Row<T>(object? sender)
        where T : class
    {
        return sender is FrameworkElement { DataContext: T row } ? row : null;
    }
}
