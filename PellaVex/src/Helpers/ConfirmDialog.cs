/*
 * Asks a yes/no question through a YesNoWindow shown by DialogChrome.
 */
using PellaVex.Views;
using System.Windows;

namespace PellaVex.Helpers;

public static class ConfirmDialog
{
    public static bool Ask(string text, string header = "System",
        string yesText = "Yes", string noText = "No", Window? owner = null)
    {
        var win = new YesNoWindow(header, text, yesText, noText);
        // A null or false result counts as no.
        return DialogChrome.Show(win, owner) == true;
    }
}
