using System.IO;

namespace SytaNorUpdate;

public static class UpdaterPaths
{
    public static string DefaultRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PellaVex",
            "updater");

    public const string PosExeName = "PellaVex.exe";
    public const string UpdaterExeName = "Updater.exe";
    public const string ManifestUrl = "https://updates.example/download/win/manifest.json";
    public static string StateFile(string root) => Path.Combine(root, "update-state.json");
    public static string LogFile(string root) => Path.Combine(root, "updater.log");
    public static string TempDir(string root) => Path.Combine(root, "temp");
    /// <summary>
    /// The payload sits inside the temp folder, next to the copied helper.
    /// </summary>
    public static string PayloadDir(string root) => Path.Combine(TempDir(root), "payload");
    public static string BackupDir(string root) => Path.Combine(root, "backup");
    /// <summary>
    /// Staging folder kept separate from the backup folder itself.
    /// </summary>
    public static string BackupStagingDir(string root) => Path.Combine(root, "backup-staging");
}
