using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;
using System.Windows;

namespace PellaVex.Helpers;

// Before a destructive operation that discards local sales (data reset or
// wipe): ask for the developer password, and warn when sales exist that
// were never uploaded.
public static class DataWipeGuard
{
    public const string RejectedNotice = "Cancelled or wrong password";

    public static async Task<bool> ConfirmWipeAsync(SaleRepository sales, string action)
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the password window
        // needs.
        var unsynced = await sales.GetSalesUnSyncedAsync().ConfigureAwait(true);
        // Always prompts, even when every sale is uploaded.
        return AskPassword(action, unsynced.Count);
    }

    // Skipped entirely when nothing is unsynced.
    public static async Task<bool> ConfirmWipeIfUnsyncedAsync(SaleRepository sales, string action)
    {
        var unsynced = await sales.GetSalesUnSyncedAsync().ConfigureAwait(true);
        // With no unsynced sales this returns true at once, with no password asked.
        return unsynced.Count <= 0 || AskPassword(action, unsynced.Count);
    }

    public static string BuildPrompt(string action, int unsynced)
    {
        var warning = unsynced > 0
            ? $" WARNING: {unsynced} sale(s) are not uploaded yet and will be LOST."
            : "";
        // Example: action "Reset", 3 unsynced gives "Reset: local data will be deleted. WARNING: 3
        // sale(s) are not uploaded yet and will be LOST. Enter developer password."
        return $"{action}: local data will be deleted.{warning} Enter developer password.";
    }

    private static bool AskPassword(string action, int unsynced)
    {
        var win = new TextPromptWindow("Developer password", BuildPrompt(action, unsynced), "", isPassword: true)
        {
            Owner = Application.Current?.MainWindow,
        };
        // Both the dialog must be accepted and the entered text must match; cancelling returns
        // false without checking.
        return DialogChrome.Show(win) == true && SetupGate.Matches(win.Result);
    }
}
