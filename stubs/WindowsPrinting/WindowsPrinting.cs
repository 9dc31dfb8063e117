// Stand-in (not the app's code) for the app's SmoothPrint, ReceiptLogo and WindowsPrinterTransport,
// which render with WPF imaging or print through the Windows spooler: neither runs on Linux, so the
// test project compiles these in their place, with the members the printing code calls. They give
// what the app gets when those have nothing to give: no raster line (the builder then writes the
// line as code-page text), no logo, no Windows printer.

using PellaVex.Models;

namespace PellaVex.Services;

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
