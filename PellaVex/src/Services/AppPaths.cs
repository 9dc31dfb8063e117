/*
 * Builds every local storage path from one root folder under the user's LocalApplicationData, with
 * a data subfolder that holds the database file; paths are recomputed on each access, and no
 * folder exists until EnsureDirectory runs.
 */
using System;
using System.IO;

namespace PellaVex.Services;

/// <summary>本地文件保存在 LocalApplicationData\PellaVex 下。</summary>
public static class AppPaths
{
    public const string FolderName = "PellaVex";
    public const string SystemOptionFile = "system-option.json";
    public const string ExtraPrintPlacesFile = "extra-print-places.json";
    public const string ConfigFile = "config.json";
    public const string LastOrdersFile = "last-orders.json";
    public const string QrOrderAppliedFile = "qr-order-applied.json";
    public const string LayoutFile = "layout.json";
    public const string TableZonesFile = "table-zones.json";
    public const string TablesFile = "tables.json";
    public const string DataFolderName = "data";
    public const string LogicalDatabaseName = "sytanor-db";
    public const string DatabaseFileName = "sytanor-db.db";

    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
    public static string DataDirectory => Path.Combine(DirectoryPath, DataFolderName);
    public static string DatabaseFile => Path.Combine(DataDirectory, DatabaseFileName);

    /// <summary>
    /// Joins names onto the root folder, not onto DataDirectory, so the JSON files named above sit
    /// beside the data folder rather than inside it.
    /// </summary>
    public static string GetFile(string fileName) => Path.Combine(DirectoryPath, fileName);
    // 目录创建集中在此处；任何会写入持久状态的共享服务都假设它已可用。
    public static void EnsureDirectory()
    {
        // Directory.CreateDirectory does nothing for a folder that already exists, so repeated
        // calls are harmless.
        Directory.CreateDirectory(DirectoryPath);
        Directory.CreateDirectory(DataDirectory);
    }
}
