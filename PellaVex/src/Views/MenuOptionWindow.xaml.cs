using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Popup editor for one option. Save closes with DialogResult=true; Close cancels with
/// DialogResult=false.
/// </summary>
public partial class MenuOptionWindow : Window
{
    public MenuOptionWindow(MenuOptionViewModel viewModel)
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
        // Unlike the flavour and selection editors, there is no CanSave check here, so Save always
        // accepts.
        DialogResult = true;
        Close();
    }
}
