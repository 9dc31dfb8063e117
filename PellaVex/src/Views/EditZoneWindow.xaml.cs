using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Zones and the tables in each; the view model decides when it closes and how.</summary>
public partial class EditZoneWindow : Window
{
    public EditZoneWindow(EditZoneViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += ok =>
        {
            DialogResult = ok;
            Close();
        };
    }
}
