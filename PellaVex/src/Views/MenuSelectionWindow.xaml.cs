using System.Windows;
using System.Windows.Controls;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Popup editor for one selection and its rows. Save closes with DialogResult=true once the
/// view model allows saving; Close cancels with DialogResult=false.
/// </summary>
public partial class MenuSelectionWindow : Window
{
    public MenuSelectionWindow(MenuSelectionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    // Esc / × — Cancel.
    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A Save click while the view model reports CanSave false is ignored and the dialog stays
        // open.
        if (DataContext is not MenuSelectionViewModel vm || !vm.CanSave)
        {
            return;
        }

        DialogResult = true;
        Close();
    }

    // A row's "choose item" button: opens the addon / drink picker and applies the pick to
    // that row; a cancelled picker changes nothing.
    private void OnSelect(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MenuSelectionViewModel vm
            || sender is not Button { DataContext: SelectionEditRow row })
        {
            return;
        }

        var picker = new AddonPickWindow(vm.Addons, vm.Drinks);
        // Both a true dialog result and a non-null pick are required; accepting with nothing
        // chosen leaves the row untouched.
        if (DialogChrome.Show(picker, this) == true && picker.Selected is not null)
        {
            vm.ApplyPick(row, picker.Selected);
        }
    }
}
