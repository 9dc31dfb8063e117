/*
 * Sends raw printer bytes over a plain TCP connection, and separately checks that a printer port
 * accepts connections. Both methods trim the host, refuse an empty one, and connect to the shared
 * Port under a timeout from a token source linked to the caller's token. Any failure comes back as
 * a PrinterSendResult instead of an exception. Port and timeouts are static and settable, so a
 * change affects every instance.
 */
using System.Net.Sockets;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>TCP RAW printing (network thermal printer, typically 192.168.x.x:9100).</summary>
public sealed class TcpPrinterTransport
{
    /// <summary>Connect timeout in milliseconds.</summary>
    public static int ConnectTimeoutMs { get; set; } = 8000;

    /// <summary>Write timeout in milliseconds.</summary>
    public static int WriteTimeoutMs { get; set; } = 15000;

    public static int Port { get; set; } = 9100;

    public async Task<PrinterSendResult> SendAsync(string host, byte[] content, CancellationToken cancellationToken = default)
    {
        string ip = (host ?? "").Trim();
        if (ip.Length == 0)
        {
            return new PrinterSendResult { Ok = false, Error = "IP Address is Empty!!", Host = ip };
        }

        // Marks the point after which bytes may have reached the printer; a failure past it sets
        // Uncertain, since the data could have partly gone through.
        bool writeStarted = false;
        try
        {
            using var client = new TcpClient();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // When the timer fires, ConnectAsync is cancelled and the outer catch reports the
            // failure.
            timeoutCts.CancelAfter(ConnectTimeoutMs);
            await client.ConnectAsync(ip, Port, timeoutCts.Token).ConfigureAwait(false);

            await using NetworkStream stream = client.GetStream();
            // CancelAfter restarts the timer, so write and flush get a fresh WriteTimeoutMs window
            // counted from here, not from the connect.
            timeoutCts.CancelAfter(WriteTimeoutMs);
            writeStarted = true;
            await stream.WriteAsync(content, timeoutCts.Token).ConfigureAwait(false);
            await stream.FlushAsync(timeoutCts.Token).ConfigureAwait(false);
            // This pause and the one after shutdown use only the caller's token, so the write
            // timeout no longer applies to them.
            await Task.Delay(400, cancellationToken).ConfigureAwait(false);

            try
            {
                // Half-closes the sending side so the printer sees end of data; failure here is
                // only logged because the bytes are already written.
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception shutdownEx)
            {
                AppLog.Warn($"[PRINT][LAN] shutdown: {shutdownEx.Message}");
            }

            await Task.Delay(300, cancellationToken).ConfigureAwait(false);
            AppLog.Info($"[PRINT][LAN_COMPLETE] host={ip} bytes={content.Length}");
            return new PrinterSendResult { Ok = true, Host = ip };
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PRINT][LAN] {ip}: {ex.Message}");
            // Uncertain stays false for connect failures, telling callers nothing was sent.
            return new PrinterSendResult { Ok = false, Error = ex.Message, Host = ip, Uncertain = writeStarted };
        }
    }

    /// <summary>Establishes a TCP connection to the printer port and then gracefully closes it. Does not send any bytes to the printer.</summary>
    public async Task<PrinterSendResult> ProbeAsync(string host, CancellationToken cancellationToken = default)
    {
        string ip = (host ?? "").Trim();
        if (ip.Length == 0)
        {
            return new PrinterSendResult { Ok = false, Error = "IP Address is Empty!!", Host = ip };
        }

        try
        {
            using var client = new TcpClient();
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ConnectTimeoutMs);
            await client.ConnectAsync(ip, Port, timeoutCts.Token).ConfigureAwait(false);

            try
            {
                // Closes both directions without writing anything; a successful connect alone
                // counts as Ok.
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception shutdownEx)
            {
                AppLog.Warn($"[PRINT][LAN_KEEPALIVE] shutdown: {shutdownEx.Message}");
            }

            AppLog.Info($"[PRINT][LAN_KEEPALIVE] host={ip} ok");
            return new PrinterSendResult { Ok = true, Host = ip };
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PRINT][LAN_KEEPALIVE] {ip}: {ex.Message}");
            return new PrinterSendResult { Ok = false, Error = ex.Message, Host = ip };
        }
    }

}
