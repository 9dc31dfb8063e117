/*
 * Shows the online inbox view model's data and collapses each of four grid columns whose flag is
 * off. It closes as a dialog when the view model asks.
 */
using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class OnlineInboxWindow : Window
{
    public OnlineInboxWindow(OnlineInboxViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Columns shown or collapsed according to the view model.
        RefNameColumn.Visibility = viewModel.ShowRefName ? Visibility.Visible : Visibility.Collapsed;
        OrderNoColumn.Visibility = viewModel.ShowOrderNo ? Visibility.Visible : Visibility.Collapsed;
        NameColumn.Visibility = viewModel.ShowName ? Visibility.Visible : Visibility.Collapsed;
        IpColumn.Visibility = viewModel.ShowIp ? Visibility.Visible : Visibility.Collapsed;

        // The view model's Accepted flag, read at close time, becomes the DialogResult.
        viewModel.RequestClose += () =>
        {
            DialogResult = viewModel.Accepted;
            Close();
        };
    }
}
