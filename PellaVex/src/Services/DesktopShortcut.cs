using PellaVex.Helpers;

namespace PellaVex.Services;

/// <summary>
/// Puts a desktop shortcut to the running app when there is none. It runs inside the startup
/// try, where any exception ends the app, so it never throws.
/// </summary>
public static class DesktopShortcut
{
    public static void Ensure()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exe)) return;
            var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.GetFileNameWithoutExtension(exe) + ".lnk");
            if (File.Exists(link)) return;
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            var shortcut = shell.CreateShortcut(link);
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            shortcut.IconLocation = exe + ",0";
            shortcut.Save();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Shortcut] " + ex.Message);
        }
    }
}
