/*
 * Turns the updater's command line into settings, reading arguments as key-value pairs and falling
 * back to defaults for the manifest address and work folder. When no install folder is given, it
 * uses the executable's own folder, but only if the executable is named Updater.exe; otherwise the
 * install folder stays empty.
 */
using System.IO;
using SytaNorUpdate;

namespace SytaNorUpdater;

public sealed class UpdaterArgs
{
    public string InstallDirectory { get; init; } = "";
    public string ManifestUrl { get; init; } = "https://ralbetia.com/download/win/manifest.json";
    public string VersionHint { get; init; } = "";
    public string WorkDirectory { get; init; } = UpdaterPaths.DefaultRoot;

    public static UpdaterArgs Parse(string[] args)
    {
        string? install = null, manifest = null, version = null, work = null;

        for (var i = 0; i < args.Length; i++)
        {
            var key = args[i];
            // A key with no following value ends parsing; unknown keys still consume the next
            // argument, so {"--x","a","--install","C:\P"} skips "a" and reads C:\P as the install
            // folder.
            if (i + 1 >= args.Length) break;
            var value = args[++i];
            switch (key)
            {
                case "--install": install = value; break;
                case "--manifest": manifest = value; break;
                case "--version": version = value; break;
                case "--work": work = value; break;
            }
        }

        // If nothing was passed, assume we live in the install folder.
        if (string.IsNullOrWhiteSpace(install))
        {
            var self = Environment.ProcessPath;
            if (string.Equals(Path.GetFileName(self), "Updater.exe", StringComparison.OrdinalIgnoreCase))
            {
                install = Path.GetDirectoryName(self);
            }
        }

        return new UpdaterArgs
        {
            InstallDirectory = install ?? "",
            ManifestUrl = string.IsNullOrWhiteSpace(manifest)
                ? "https://ralbetia.com/download/win/manifest.json" : manifest,
            VersionHint = version ?? "",
            WorkDirectory = string.IsNullOrWhiteSpace(work) ? UpdaterPaths.DefaultRoot : work
        };
    }
}
