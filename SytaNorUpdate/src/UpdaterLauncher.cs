using System.Diagnostics;
using System.IO;

namespace SytaNorUpdate;

public static class UpdaterLauncher
{
    /// <summary>
    /// Returns false instead of throwing; every failure path is logged to the work directory.
    /// </summary>
    public static bool TryStart(string installDirectory, string workDirectory, string manifestUrl, string version)
    {
        ProcessStartInfo? psi;
        string? error;
        try
        {
            psi = Prepare(installDirectory, workDirectory, manifestUrl, version, out error);
        }
        catch (Exception ex)
        {
            UpdateLog.Error(workDirectory, "Updater start failed", ex);
            return false;
        }

        if (psi is null)
        {
            UpdateLog.Error(workDirectory, error ?? "updater start failed");
            return false;
        }

        try
        {
            var process = Process.Start(psi);
            if (process is null)
            {
                UpdateLog.Error(workDirectory, "Updater process did not start");
                return false;
            }

            UpdateLog.Info(workDirectory, "Updater started pid=" + process.Id);
            return true;
        }
        catch (Exception ex)
        {
            UpdateLog.Error(workDirectory, "Updater start failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Runs a copy of Updater.exe from the temp folder rather than the installed one, so the
    /// install directory can be replaced while the helper runs.
    /// </summary>
    public static ProcessStartInfo? Prepare(string installDirectory, string workDirectory, string manifestUrl, string version, out string? error)
    {
        error = null;
        var sourceUpdater = Path.Combine(installDirectory, "Updater.exe");
        if (!File.Exists(sourceUpdater))
        {
            error = "Updater.exe is not in the install directory";
            return null;
        }

        // Arguments are wrapped in double quotes, so a value holding a quote would split or shift
        // the command line; such input is refused.
        if (installDirectory.Contains('"') || manifestUrl.Contains('"') || version.Contains('"'))
        {
            error = "update argument contains a quote";
            return null;
        }

        var temp = UpdaterPaths.TempDir(workDirectory);
        Directory.CreateDirectory(temp);
        var helper = Path.Combine(temp, "Updater.run.exe");
        // Overwrites any helper copy left by an earlier run.
        File.Copy(sourceUpdater, helper, overwrite: true);

        return new ProcessStartInfo
        {
            FileName = helper,
            Arguments = $"--install \"{installDirectory}\" --manifest \"{manifestUrl}\" --version \"{version}\"",
            UseShellExecute = false,
            WorkingDirectory = temp
        };
    }
}
