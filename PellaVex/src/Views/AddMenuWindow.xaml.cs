/*
 * Hosts the add-menu dialog around an AddMenuViewModel. The dialog closes when the view model
 * raises RequestClose. Each Set handler opens a sub-dialog seeded with the current value and
 * writes its Result back only when that dialog returns true. Each Reset handler asks for
 * confirmation, then clears the value to an empty string. On load the window sizes itself to its
 * owner.
 */
using System.Windows;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class AddMenuWindow
{
    public AddMenuWindow(AddMenuViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoadedFit;
        viewModel.RequestClose += accepted =>
        {
            // The accepted flag from the view model becomes the dialog result the caller of Show
            // receives.
            DialogResult = accepted;
            Close();
        };
    }

    private void OnSetSelections(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AddMenuViewModel vm)
            return;
        var selectionVm = new MenuSelectionViewModel(vm.Selections, vm.Addons, vm.Drinks);
        if (DialogChrome.Show(new MenuSelectionWindow(selectionVm), this) == true)
            vm.Selections = selectionVm.Result;
    }

    private void OnResetSelections(object sender, RoutedEventArgs e)
    {
        if (DataContext is AddMenuViewModel vm && ConfirmReset())
            vm.Selections = "";
    }

    private void OnSetFlavors(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AddMenuViewModel vm)
            return;
        var flavorVm = new MenuFlavorViewModel(vm.Flavors, vm.MaxAddons);
        if (DialogChrome.Show(new MenuFlavorWindow(flavorVm), this) == true)
        {
            vm.Flavors = flavorVm.Result;
            // The flavor dialog also edits MaxAddons, so both values are copied back together.
            vm.MaxAddons = flavorVm.MaxAddons;
        }
    }

    private void OnResetFlavors(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AddMenuViewModel vm || !ConfirmReset())
            return;
        vm.Flavors = "";
        // Resetting flavors also sets MaxAddons to zero, undoing both values the flavor dialog
        // sets.
        vm.MaxAddons = 0;
    }

    private void OnSetOptions(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AddMenuViewModel vm)
            return;
        var optionVm = new MenuOptionViewModel(vm.Options);
        if (DialogChrome.Show(new MenuOptionWindow(optionVm), this) == true)
            vm.Options = optionVm.Result;
    }

    private void OnResetOptions(object sender, RoutedEventArgs e)
    {
        if (DataContext is AddMenuViewModel vm && ConfirmReset())
            vm.Options = "";
    }

    private bool ConfirmReset()
    {
        return ConfirmDialog.Ask("Do you want to reset your data?", "System", "Yes", "No", this);
    }

    private void OnLoadedFit(object sender, RoutedEventArgs e)
    {
        var owner = Owner ?? Application.Current?.MainWindow;
        // Skips sizing when there is no owner or the owner has not been laid out yet (zero width).
        if (owner is null || owner.ActualWidth <= 0)
            return;

        // Width is owner width minus 80, kept between 1100 and 1400, then capped at the owner
        // width. For a 1920 owner, 1840 is clamped to 1400. For a 1280 owner it stays 1200. For a
        // 1000 owner it rises to 1100, then is capped to 1000.
        var target = Math.Min(1400, Math.Max(1100, owner.ActualWidth - 80));
        MaxWidth = owner.ActualWidth;
        Width = Math.Min(target, owner.ActualWidth);
    }
}
