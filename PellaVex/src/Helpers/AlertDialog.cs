/*
 * Wraps the header and text in an AlertWindow and shows it through DialogChrome.
 */
using PellaVex.Views;
using System.Windows;

namespace PellaVex.Helpers;

// Single-button, project-themed replacement for MessageBox.Show.
public static class AlertDialog
{
    public static void Show(string text, string header = "System", Window? owner = null)
    {
        // The dialog result is discarded.
        DialogChrome.Show(new AlertWindow(header, text), owner);
    }
}
