using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Form for registering a new member customer.</summary>
public partial class CustomerAddWindow : Window
{
    public CustomerAddWindow(CustomerAddViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The view model decides registered or cancelled; the dialog result follows it.
        viewModel.RequestClose += accepted =>
        {
            DialogResult = accepted;
            Close();
        };
    }
}
