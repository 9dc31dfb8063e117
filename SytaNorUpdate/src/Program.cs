/*
 * Checks whether the POS executable from a given install directory is running, and starts it from
 * there. The engine uses both as defaults when the request supplies no hooks.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SytaNorUpdate;

public static class PosProcess
{
    public static bool IsRunning(string installDirectory)
    {
        var resolved = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var name = Path.GetFileNameWithoutExtension("PellaVex.exe");
        foreach (var process in Process.GetProcessesByName(name))
        {
            try
            {
                // Reading MainModule can throw for a process that has exited or belongs to another
                // user. Such a process is skipped rather than counted.
                var path = process.MainModule?.FileName;
                if (!string.IsNullOrEmpty(path) &&
                    Path.GetFullPath(path).StartsWith(resolved, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        return false;
    }

    public static bool Start(string installDirectory)
    {
        var exe = Path.Combine(installDirectory, "PellaVex.exe");
        if (!File.Exists(exe))
            return false;
        // Process.Start returns null when no new process is created, and that case counts as not
        // started.
        return Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = installDirectory,
            UseShellExecute = true,
        }) != null;
    }
}
