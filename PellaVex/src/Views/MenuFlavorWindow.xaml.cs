using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Popup editor for one flavour. Save closes with DialogResult=true once the view model
/// allows saving; Close cancels with DialogResult=false.
/// </summary>
public partial class MenuFlavorWindow : Window
{
    public MenuFlavorWindow(MenuFlavorViewModel viewModel)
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
        if (DataContext is not MenuFlavorViewModel vm || !vm.CanSave)
        {
            return;
        }

        DialogResult = true;
        Close();
    }
}
