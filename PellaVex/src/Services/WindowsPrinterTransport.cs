/*
 * Sends raw bytes to a Windows print queue through the winspool API and lists the queues known to
 * the local print server. SendAsync runs the blocking Send on a thread-pool task. Send opens the
 * printer, starts a RAW document and a page, writes the whole buffer in one call, then ends the
 * page and document and closes the handle in nested finally blocks, so each stage that opened is
 * closed in reverse order. Failures are logged and returned as a PrinterSendResult with Ok false;
 * the two listing helpers likewise log errors and return empty results.
 */
using System.Printing;
using System.Runtime.InteropServices;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>Raw ESC/POS via winspool for USB and Windows-installed printers.</summary>
public sealed class WindowsPrinterTransport
{
    /// <summary>
    /// Mirrors the native DOC_INFO_1 layout; field order and Unicode marshalling must match what
    /// StartDocPrinter expects, so fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDataType;
    }

    /// <summary>
    /// SetLastError lets Win32 read the failure code through Marshal.GetLastWin32Error after a
    /// false return.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Returns a job id, with 0 meaning failure, hence int rather than bool.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DocInfo1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    public Task<PrinterSendResult> SendAsync(string printerName, byte[] content, CancellationToken cancellationToken = default)
    {
        string name = printerName ?? "";
        // The token only stops the task from starting; once Send runs it cannot be cancelled.
        return Task.Run(() => Send(name, content), cancellationToken);
    }

    public static IReadOnlyList<string> ListInstalledPrinters()
    {
        var list = new List<string>();
        try
        {
            var server = new LocalPrintServer();
            foreach (PrintQueue queue in server.GetPrintQueues())
            {
                // Queues with blank names are dropped; on an exception, whatever was collected
                // before it is returned.
                if (!string.IsNullOrWhiteSpace(queue.Name))
                {
                    list.Add(queue.Name);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PRINT][WIN] list printers: {ex.Message}");
        }

        return list;
    }

    /// <summary>The Windows default printer, which a USB printer row left empty ("auto") prints to; "" when there is none.</summary>
    public static string DefaultPrinterName()
    {
        try
        {
            // Returns the queue's FullName rather than Name, and "" when there is no default queue
            // or the lookup throws.
            return LocalPrintServer.GetDefaultPrintQueue()?.FullName ?? "";
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PRINT][WIN] default printer: {ex.Message}");
            return "";
        }
    }

    private static PrinterSendResult Send(string printerName, byte[] content)
    {
        string name = (printerName ?? "").Trim();
        if (name.Length == 0)
        {
            return Fail(name, "OpenPrinter", "Windows printer name is empty");
        }

        AppLog.Info($"[PRINT][WIN][OPEN] name={name}");
        // On failure there is no valid handle, so this returns before the try whose finally would
        // close it.
        if (!OpenPrinter(name, out IntPtr handle, IntPtr.Zero))
        {
            return Fail(name, "OpenPrinter", Win32("OpenPrinter failed"));
        }

        AppLog.Info("[PRINT][WIN][OPEN_OK]");
        try
        {
            var doc = new DocInfo1
            {
                pDocName = "SytaNor ESC/POS",
                pDataType = "RAW",
                pOutputFile = null
            };

            AppLog.Info("[PRINT][WIN][START_DOC]");
            // Level 1 selects the DocInfo1 shape; the "RAW" data type has the spooler pass the
            // bytes to the printer without driver rendering.
            if (StartDocPrinter(handle, 1, ref doc) == 0)
            {
                return Fail(name, "StartDocPrinter", Win32("StartDocPrinter failed"));
            }

            AppLog.Info("[PRINT][WIN][START_DOC_OK]");
            try
            {
                AppLog.Info("[PRINT][WIN][START_PAGE]");
                if (!StartPagePrinter(handle))
                {
                    return Fail(name, "StartPagePrinter", Win32("StartPagePrinter failed"));
                }

                AppLog.Info("[PRINT][WIN][START_PAGE_OK]");
                try
                {
                    // A null buffer is sent as zero bytes instead of failing.
                    int length = content?.Length ?? 0;
                    // Pinning stops the garbage collector from moving the array while native code
                    // reads its address; Free in the finally releases the pin on every path.
                    GCHandle pinned = GCHandle.Alloc(content ?? Array.Empty<byte>(), GCHandleType.Pinned);
                    try
                    {
                        // A partial write counts as failure: length 512 with written 300 returns a
                        // WritePrinter failure reporting written=300 expected=512.
                        if (!WritePrinter(handle, pinned.AddrOfPinnedObject(), length, out int written) || written != length)
                        {
                            AppLog.Info($"[PRINT][WIN][WRITE] expected={length} written={written}");
                            return Fail(name, "WritePrinter", Win32($"WritePrinter failed written={written} expected={length}"));
                        }

                        AppLog.Info($"[PRINT][WIN][WRITE] expected={length} written={written}");
                    }
                    finally
                    {
                        pinned.Free();
                    }
                }
                finally
                {
                    AppLog.Info("[PRINT][WIN][END_PAGE]");
                    // Page and document end even after a failed write, so the job is closed rather
                    // than left open; these return values are ignored.
                    EndPagePrinter(handle);
                }
            }
            finally
            {
                AppLog.Info("[PRINT][WIN][END_DOC]");
                EndDocPrinter(handle);
            }

            AppLog.Info($"[PRINT][WIN] name={name} bytes={content?.Length ?? 0}");
            return new PrinterSendResult { Ok = true, Host = name };
        }
        catch (Exception ex)
        {
            // Managed exceptions in the body become a failed result, and the finally still closes
            // the handle.
            return Fail(name, "Exception", ex.Message);
        }
        finally
        {
            AppLog.Info("[PRINT][WIN][CLOSE]");
            ClosePrinter(handle);
        }
    }

    private static PrinterSendResult Fail(string name, string stage, string error)
    {
        // Logged at error level with the stage name, so the log shows which winspool step failed.
        AppLog.Error($"[PRINT][WIN][FAIL] stage={stage} error={error}");
        return new PrinterSendResult { Ok = false, Error = error, Host = name };
    }

    private static string Win32(string prefix)
    {
        int code = Marshal.GetLastWin32Error();
        // Appends the code only when it is non-zero: code 5 gives "OpenPrinter failed (5)", code 0
        // leaves the prefix alone.
        return code == 0 ? prefix : $"{prefix} ({code})";
    }
}
