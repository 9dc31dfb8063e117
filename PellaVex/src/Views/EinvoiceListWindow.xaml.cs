using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>E-invoice list; the view model loads its sales itself and closes the window.</summary>
public partial class EinvoiceListWindow : Window
{
    public EinvoiceListWindow(EinvoiceListViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += Close;
    }
}
