using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Front, left and right face photos for one staff member; closes with true once saved.</summary>
public partial class StaffFaceEnrollWindow : Window
{
    public StaffFaceEnrollWindow(StaffFaceEnrollViewModel viewModel)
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
