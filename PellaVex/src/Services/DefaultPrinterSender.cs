using System.IO.Ports;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Hands each job to the transport of the printer's connection: LAN to TCP 9100, USB to the Windows
/// spooler, or to a COM port in serial mode. An empty USB device id means auto.
/// </summary>
public sealed class DefaultPrinterSender : IPrinterSender
{
    private readonly TcpPrinterTransport _tcp = new();
    private readonly WindowsPrinterTransport _windows = new();

    public Task<PrinterSendResult> SendAsync(PosPrinter printer, byte[] content, CancellationToken cancellationToken = default)
    {
        var deviceId = (printer.DeviceId ?? "").Trim();
        if (printer.Connection != "usb")
            return _tcp.SendAsync(deviceId, content, cancellationToken);
        if (printer.UsbMode == "serial")
            return SendSerialAsync(deviceId.Length > 0 ? deviceId : SerialPort.GetPortNames().FirstOrDefault() ?? "", content, cancellationToken);
        return _windows.SendAsync(deviceId.Length > 0 ? deviceId : WindowsPrinterTransport.DefaultPrinterName(), content, cancellationToken);
    }

    public Task<PrinterSendResult> ProbeAsync(string host, CancellationToken cancellationToken = default) =>
        _tcp.ProbeAsync(host, cancellationToken);

    /// <summary>
    /// Like a LAN send, a failure once writing has begun is Uncertain, so the job is not sent twice.
    /// </summary>
    private static async Task<PrinterSendResult> SendSerialAsync(string port, byte[] content, CancellationToken cancellationToken)
    {
        var writeStarted = false;
        try
        {
            using var serial = new SerialPort(port) { WriteTimeout = TcpPrinterTransport.WriteTimeoutMs };
            serial.Open();
            writeStarted = true;
            await serial.BaseStream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
            await serial.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            AppLog.Info($"[PRINT][SERIAL] port={port} bytes={content.Length}");
            return new PrinterSendResult { Ok = true, Host = port };
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PRINT][SERIAL] {port}: {ex.Message}");
            return new PrinterSendResult { Ok = false, Error = ex.Message, Host = port, Uncertain = writeStarted };
        }
    }
}
