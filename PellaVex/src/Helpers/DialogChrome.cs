using System.Windows;

namespace PellaVex.Helpers;

/// <summary>
/// Shows a modal window over its owner, so a dialog never falls behind the borderless
/// full-screen main window.
/// </summary>
public static class DialogChrome
{
    public static bool? Show(Window window, Window? owner = null)
    {
        var parent = owner ?? window.Owner ?? Application.Current?.MainWindow;
        if (parent != null && parent != window && parent.IsVisible)
        {
            window.Owner = parent;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        window.ShowInTaskbar = false;
        return window.ShowDialog();
    }
}
