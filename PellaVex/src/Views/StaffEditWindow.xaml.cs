using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Add or edit one staff member's profile and pay; closes with true once saved.</summary>
public partial class StaffEditWindow : Window
{
    public StaffEditWindow(StaffEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += saved =>
        {
            DialogResult = saved;
            Close();
        };
    }
}
