using PellaVex.Models;

namespace PellaVex.Services;

// The app's SmoothPrint, ReceiptLogo and WindowsPrinterTransport need WPF imaging or the Windows
// spooler, which the test project cannot reference. These take their place with what the app does
// when those have nothing to give: no raster line (the builder writes the line as code-page text),
// no logo, no Windows printer.

public static class SmoothPrint
{
    public static bool UsesSmoothFont(string? printFont) => printFont == "smooth";

    public static byte[]? EncodeLine(string? text, string align, int heightScale, int widthScale) => null;
}

public static class ReceiptLogo
{
    public static byte[]? TryEncode(SystemOption options) => null;
}

public sealed class WindowsPrinterTransport
{
    public Task<PrinterSendResult> SendAsync(string printerName, byte[] content, CancellationToken cancellationToken = default) =>
        Task.FromResult(new PrinterSendResult { Ok = false, Error = "No Windows spooler here", Host = printerName });

    public static string DefaultPrinterName() => "";
}
