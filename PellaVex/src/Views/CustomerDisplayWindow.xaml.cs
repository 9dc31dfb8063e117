using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// The customer-facing window. It is opened at a point on the second monitor and then
/// maximized, which fills whichever monitor it stands on.
/// </summary>
public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow(CustomerDisplayViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += (_, _) => WindowState = WindowState.Maximized;
    }
}
