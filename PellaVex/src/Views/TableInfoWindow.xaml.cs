using System.Windows;
using PellaVex.Helpers;

namespace PellaVex.Views;

/// <summary>Read-only facts about one table, opened from the table card's menu.</summary>
public partial class TableInfoWindow : Window
{
    public TableInfoWindow(TableInfoModal info)
    {
        InitializeComponent();
        DataContext = info;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
