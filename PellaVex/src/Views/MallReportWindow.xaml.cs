/*
 * Hosts the mall report view model, closing on its RequestClose and starting its load once the
 * window loads.
 */
using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class MallReportWindow : Window
{
    public MallReportWindow(MallReportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Loaded += (_, _) => viewModel.LoadAsync();
    }
}
