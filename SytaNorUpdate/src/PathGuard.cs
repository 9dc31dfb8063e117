/*
 * Decides whether a manifest path may be written under the install directory and returns its
 * absolute location. It rejects empty, rooted and colon-containing paths as well as dot segments.
 * It also rejects any segment naming a protected directory, and a last segment that is a protected
 * file name or ends in .db. Finally it refuses any result outside the install root or inside a
 * fixed folder under the user's local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SytaNorUpdate;

public static class PathGuard
{
    /// <summary>
    /// Checked against every segment, so "bin/logs/x.dll" is refused just like "logs/x.dll".
    /// </summary>
    private static readonly HashSet<string> ProtectedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "data", "logs", "updater",
    };

    /// <summary>
    /// Checked only against the final segment, so these names are refused in any subfolder.
    /// </summary>
    private static readonly HashSet<string> ProtectedFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "sytanor-db.db",
        "config.json",
        "system-option.json",
        "session.json",
        "device.json",
        "daily-sequence.json",
        "tables.json",
        "table-zones.json",
        "last-orders.json",
        "e-pay-methods.json",
        "extra-print-places.json",
        "layout.json",
        "setup.json",
        "join.json",
        "window-bounds.json",
        "ui-lang.txt",
        "update-state.json",
        "updater.log",
    };

    public static bool TryResolve(string installDirectory, string relativePath, out string fullPath, out string? error)
    {
        fullPath = "";
        error = "";
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            error = "empty path";
            return false;
        }

        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        // A colon is refused anywhere, which also excludes drive-qualified names and alternate
        // data stream names such as "a.dll:s".
        if (normalized.IndexOf('\0') >= 0 || Path.IsPathRooted(normalized) || normalized.Contains(':'))
        {
            error = "path is not relative";
            return false;
        }

        var segments = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(segment => segment == "." || segment == ".."))
        {
            error = "path escapes the install directory";
            return false;
        }

        foreach (var segment in segments)
        {
            // Trailing dots and spaces are trimmed because Windows drops them from names;
            // otherwise "data. " would pass this check yet still land in data.
            if (ProtectedDirectories.Contains(segment.TrimEnd('.', ' ')))
            {
                error = "protected directory";
                return false;
            }
        }

        var fileName = segments[^1].TrimEnd('.', ' ');
        if (ProtectedFiles.Contains(fileName) ||
            fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
        {
            error = "protected file";
            return false;
        }

        var root = Path.GetFullPath(installDirectory);
        fullPath = Path.GetFullPath(Path.Combine(root, Path.Combine(segments)));
        // The trailing separator stops a sibling such as "C:\App2" from matching a root of
        // "C:\App". The comparison runs on the GetFullPath result, so it catches anything that
        // resolves outside the root.
        var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            fullPath = "";
            error = "path escapes the install directory";
            return false;
        }

        // Even inside the install root, a target equal to this local application-data subfolder,
        // or anywhere under it, is refused.
        var shopData = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PellaVex"));
        var shopPrefix = shopData.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (fullPath.StartsWith(shopPrefix, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fullPath, shopData, StringComparison.OrdinalIgnoreCase))
        {
            fullPath = "";
            error = "path is in local shop data";
            return false;
        }

        return true;
    }
}
