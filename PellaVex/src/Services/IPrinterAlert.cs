/*
 * Printer alerts: ask whether to retry after an error, or show an error message.
 */
namespace PellaVex.Services;

public interface IPrinterAlert
{
    bool ConfirmRetry(string printerName, string address, string error);
    void ShowError(string message);
}
