using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Category maintenance dialog. The view model closes the dialog through
/// RequestClose(accepted), which becomes the DialogResult.
/// </summary>
public partial class ManageCategoryWindow : Window
{
    public ManageCategoryWindow(ManageCategoryViewModel viewModel)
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
    }
}
