using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Today's POS error log; "Checked" closes with true so the caller marks the rows read.</summary>
public partial class SystemErrorsWindow : Window
{
    public SystemErrorsWindow(SystemErrorsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += () =>
        {
            DialogResult = vm.Accepted;
            Close();
        };
    }
}
