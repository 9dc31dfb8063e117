/*
 * Hosts the staff schedule view model, closing on its RequestClose and starting its load after the
 * window loads.
 */
using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class ManageScheduleWindow : Window
{
    public ManageScheduleWindow(StaffScheduleViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Loaded += (_, _) => viewModel.LoadAsync();
    }
}
