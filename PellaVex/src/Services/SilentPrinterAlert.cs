/*
 * Implements the printer-alert interface for background printing without asking the user anything.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>No-op alert for background prints (PrintReceipt / QueueFlush).</summary>
public sealed class SilentPrinterAlert : IPrinterAlert
{
    /// <summary>
    /// Always answers no, so a failed print is not retried through this alert.
    /// </summary>
    public bool ConfirmRetry(string printerName, string address, string error) => false;

    public void ShowError(string message)
    {
    }
}
