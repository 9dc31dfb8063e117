using System.Windows;
using System.Windows.Controls;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Picks the add-on or drink item a set-menu selection row stands for; Selected stays null when
/// the window is closed without a pick.
/// </summary>
public partial class AddonPickWindow : Window
{
    public AddonPickWindow(IReadOnlyList<AddonPickItem> addons, IReadOnlyList<AddonPickItem> drinks)
    {
        InitializeComponent();
        DataContext = new AddonPickModel(addons, drinks);
    }

    public AddonPickItem? Selected { get; private set; }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: AddonPickItem item }) return;
        Selected = item;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
