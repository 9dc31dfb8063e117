/*
 * Printer failure alerts shown as dialogs, each opened through UiThread.Invoke; ConfirmRetry
 * returns the Retry/Cancel answer from that call.
 */
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Services;

namespace PellaVex.Views;

/// <summary>WPF hook for printer failure alerts.</summary>
public sealed class WpfPrinterAlert : IPrinterAlert
{
    public bool ConfirmRetry(string printerName, string address, string error)
    {
        // Name, address and error appear on separate lines, followed by the Retry question.
        var text = $"{printerName}\n{address}\n\n{error}\n\nRetry?";
        return UiThread.Invoke(() =>
            ConfirmDialog.Ask(text, "Printer error", yesText: "Retry", noText: "Cancel"));
    }

    public void ShowError(string message)
    {
        // Messages may contain <br>; normalize to newlines.
        var text = message.Replace("<br>", "\n");
        UiThread.Invoke(() => AlertDialog.Show(text, "Printer error"));
    }
}
