/*
 * Keeps the POS printer configuration in a JSON file, defaulting to config.json in the app
 * directory. Load runs in the constructor and falls back to the default printers when the file is
 * missing or unreadable. Save and SaveIpBand update memory first, then Persist rewrites the whole
 * file with the printers, Filename and IpBand together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class PrinterStore
{
    private readonly string _path;

    public List<PosPrinter> Printers { get; private set; } = PrinterConfigUtil.GetDefaultPrinters();

    public string Filename { get; set; } = "";

    public string IpBand { get; set; } = "";

    public PrinterStore(string? path = null)
    {
        _path = path ?? AppPaths.GetFile("config.json");
        Load();
    }

    public void Load()
    {
        // A missing file resets only Printers; Filename and IpBand keep their current values.
        if (!File.Exists(_path))
        {
            Printers = PrinterConfigUtil.GetDefaultPrinters();
            return;
        }

        try
        {
            var json = File.ReadAllText(_path);
            // A JSON null yields an empty config, and null fields become empty strings.
            var config = JsonSerializer.Deserialize<PosConfig>(json, JsonOptions.Default) ?? new PosConfig();
            Filename = config.Filename ?? "";
            IpBand = config.IpBand ?? "";
            Printers = PrinterConfigUtil.ParsePrinters(config.Printers);
            AppLog.Info($"[PRINT] config loaded printers={Printers.Count}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("[PRINT] config load failed: " + ex.Message);
            // On a parse or read error, the printers revert to the defaults and the error is
            // logged.
            Printers = PrinterConfigUtil.GetDefaultPrinters();
        }
    }

    public void Save(IEnumerable<PosPrinter> printers)
    {
        // The printers passed in are merged with the defaults before they are stored and written.
        Printers = PrinterConfigUtil.MergeDefaultPrinters(printers);
        Persist();
    }

    public void SaveIpBand(string ipBand)
    {
        IpBand = ipBand ?? "";
        Persist();
    }

    private void Persist()
    {
        var folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        var config = new PosConfig
        {
            Printers = PrinterConfigUtil.SerializePrintersToConfig(Printers),
            Filename = Filename,
            IpBand = IpBand
        };
        // The whole file is overwritten in one call, with the same serializer options Load uses.
        File.WriteAllText(_path, JsonSerializer.Serialize(config, JsonOptions.Default));
        AppLog.Info("[PRINT] config saved");
    }

    public PosPrinter? Find(int placeId)
    {
        // Returns the first printer with that place id, or null when none matches.
        return Printers.FirstOrDefault(p => p.PlaceId == placeId);
    }
}
