/*
 * Asynchronous, cancellable sending of raw bytes to a printer and probing of a host, both
 * returning PrinterSendResult.
 */
using PellaVex.Models;

namespace PellaVex.Services;

public interface IPrinterSender
{
    Task<PrinterSendResult> SendAsync(PosPrinter printer, byte[] content, CancellationToken cancellationToken = default);
    Task<PrinterSendResult> ProbeAsync(string host, CancellationToken cancellationToken = default);
}
