using System.Windows;
using System.Windows.Threading;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Menu maintenance dialog: add / edit / delete menu items. The view model closes the dialog
/// through RequestClose(accepted), which becomes the DialogResult.
/// </summary>
public partial class ManageMenuWindow : Window
{
    public ManageMenuWindow(ManageMenuViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Setting DialogResult only works on a window opened with ShowDialog, so this dialog must
        // be shown modally.
        viewModel.RequestClose += accepted =>
        {
            DialogResult = accepted;
            Close();
        };
        // Reload the menu whenever the dialog is shown. BeginInvoke at Background priority defers
        // the load until the window has settled after Loaded.
        Loaded += (_, _) => Dispatcher.BeginInvoke(viewModel.Load, DispatcherPriority.Background);
    }
}
