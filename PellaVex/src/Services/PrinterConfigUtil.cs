using System.Text.RegularExpressions;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>The printer places every config holds, and the clean-up of stored printer rows.</summary>
public static class PrinterConfigUtil
{
    /// <summary>Cashier, Kitchen1, Bar, Kitchen2, Rice and the extra order-slip printer, none configured.</summary>
    public static List<PosPrinter> GetDefaultPrinters() =>
        new[] { EnumPlaceId.Cashier, EnumPlaceId.Kitchen, EnumPlaceId.Bar, EnumPlaceId.Kitchen2, EnumPlaceId.Rice, EnumPlaceId.ExtraOrderSlip }
            .Select(placeId => new PosPrinter { PlaceId = placeId, Name = PrinterIpUtil.PlaceLabel(placeId) })
            .ToList();

    /// <summary>
    /// Normalises the stored rows: connection is lan or usb (place 9 always lan), ids trimmed, and
    /// every default place present. No rows at all gives the defaults.
    /// </summary>
    public static List<PosPrinter> ParsePrinters(List<PosPrinter>? printers)
    {
        if (printers == null) return GetDefaultPrinters();
        return MergeDefaultPrinters(printers.Where(p => p != null).Select(p =>
        {
            var usb = p.Connection == "usb" && p.PlaceId != EnumPlaceId.ExtraOrderSlip;
            return new PosPrinter
            {
                PlaceId = p.PlaceId,
                Name = p.Name ?? "",
                DeviceId = usb ? SanitizeUsbDeviceId(p.DeviceId) : (p.DeviceId ?? "").Trim(),
                Connection = usb ? "usb" : "lan",
                UsbVendorId = p.UsbVendorId,
                UsbProductId = p.UsbProductId,
                UsbMode = string.IsNullOrWhiteSpace(p.UsbMode) ? "printer" : p.UsbMode,
            };
        }));
    }

    /// <summary>Every default place is present; a given row wins over the default; ordered by place.</summary>
    public static List<PosPrinter> MergeDefaultPrinters(IEnumerable<PosPrinter> printers)
    {
        var merged = printers.GroupBy(p => p.PlaceId).ToDictionary(g => g.Key, g => g.First());
        foreach (var fallback in GetDefaultPrinters())
            merged.TryAdd(fallback.PlaceId, fallback);
        return merged.Values.OrderBy(p => p.PlaceId).ToList();
    }

    public static List<PosPrinter> SerializePrintersToConfig(List<PosPrinter> printers) => printers.ToList();

    /// <summary>
    /// A Windows printer name or COM port; an IPv4 address or hyphen MAC left over from LAN gives "",
    /// which means auto.
    /// </summary>
    public static string SanitizeUsbDeviceId(string? deviceId)
    {
        var value = (deviceId ?? "").Trim();
        return Regex.IsMatch(value, @"^(\d{1,3}\.){3}\d{1,3}$|^([0-9A-Fa-f]{2}-){5}[0-9A-Fa-f]{2}$") ? "" : value;
    }
}
