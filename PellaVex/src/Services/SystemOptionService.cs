/*
 * Keeps one SystemOption in Current, read from system-option.json by Load and written back by
 * Save, which also replaces Current.
 */
using System;
using System.IO;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>Loads <c>system-option.json</c> and keeps it cached.</summary>
public sealed class SystemOptionService
{
    public SystemOption Current { get; private set; } = SystemOption.CreateDefault();

    public SystemOption Load()
    {
        var path = AppPaths.GetFile("system-option.json");
        // On first run the defaults are written to disk so later loads read a real file.
        if (!File.Exists(path))
        {
            Current = SystemOption.CreateDefault();
            Save(Current);
            AppLog.Info("SystemOption default created (layoutMode=0 Sequence)");
            return Current;
        }

        try
        {
            var json = File.ReadAllText(path);
            // A JSON null document deserialises to null and falls back to defaults.
            Current = JsonSerializer.Deserialize<SystemOption>(json, JsonOptions.Default) ?? SystemOption.CreateDefault();
            Current.EnsureModalDefaults();
            AppLog.Info($"SystemOption loaded. layoutMode={Current.LayoutMode}");
        }
        catch (Exception ex)
        {
            // A corrupt file is logged and replaced by defaults only in memory; the file itself is
            // not overwritten here.
            AppLog.Warn("SystemOption load failed: " + ex.Message);
            Current = SystemOption.CreateDefault();
        }

        return Current;
    }

    public void Save(SystemOption option)
    {
        // Current is updated before writing, so it holds the new option even if the write throws.
        Current = option;
        AppPaths.EnsureDirectory();
        var json = JsonSerializer.Serialize(option, JsonOptions.Default);
        File.WriteAllText(AppPaths.GetFile("system-option.json"), json);
    }
}
