/*
 * Hosts printer settings bound to a PrinterSettingsViewModel and pushes edits to it as they
 * happen. LAN and USB serial fields commit their row when they lose focus, a USB printer choice
 * commits on selection change, and closing commits everything.
 */
using System.Windows;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>Printer list window; saves each change as edited.</summary>
public partial class PrinterSettingsWindow : Window
{
    public PrinterSettingsWindow(PrinterSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // No Save button: blur from the last field does not run before the dialog closes.
        if (DataContext is PrinterSettingsViewModel model)
        {
            model.CommitAll();
        }

        Close();
    }

    private void OnLanDeviceLostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PrinterSettingsViewModel model)
        {
            return;
        }

        // The sender's DataContext is the PrinterRowViewModel of its row, which tells the view
        // model which printer to save; a sender without one is ignored.
        if (sender is FrameworkElement { DataContext: PrinterRowViewModel row })
        {
            model.CommitLan(row);
        }
    }

    private void OnUsbSerialLostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PrinterSettingsViewModel model)
        {
            return;
        }

        if (sender is FrameworkElement { DataContext: PrinterRowViewModel row })
        {
            // Serial field edits and USB printer picks both go through CommitUsbPrinter, so both
            // save the row the same way.
            model.CommitUsbPrinter(row);
        }
    }

    private void OnUsbPrinterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is not PrinterSettingsViewModel model)
        {
            return;
        }

        if (sender is FrameworkElement { DataContext: PrinterRowViewModel row })
        {
            model.CommitUsbPrinter(row);
        }
    }
}
