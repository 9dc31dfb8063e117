using System.Net.NetworkInformation;
using System.Net.Sockets;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>Place names and the LAN address band of the printer settings.</summary>
public static class PrinterIpUtil
{
    public static string PlaceLabel(int placeId) => placeId switch
    {
        EnumPlaceId.Cashier => "Cashier",
        EnumPlaceId.Kitchen => "Kitchen1",
        EnumPlaceId.Bar => "Bar",
        EnumPlaceId.Kitchen2 => "Kitchen2",
        EnumPlaceId.Rice => "Rice",
        EnumPlaceId.ExtraOrderSlip => "Extra Order Slip",
        _ => "Place " + placeId,
    };

    /// <summary>The extra order-slip printer (place 9) is always LAN, so it offers no choice.</summary>
    public static bool ShowsConnection(int placeId) => placeId != EnumPlaceId.ExtraOrderSlip;

    /// <summary>The first IPv4 address of an interface that is up, other than loopback; "" when none.</summary>
    public static string GetLocalIpv4()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a))
                ?.ToString() ?? "";
        }
        catch (NetworkInformationException)
        {
            return "";
        }
    }

    /// <summary>The first three octets of the saved band, else of the fallback IP, else 192.168.0.</summary>
    public static (string, string, string) ParseIpBand(string? savedBand, string? fallbackIp)
    {
        foreach (var source in new[] { savedBand, fallbackIp })
        {
            var parts = (source ?? "").Trim().Split('.');
            if (parts.Length >= 3 && parts.Take(3).All(IsOctet))
                return (parts[0], parts[1], parts[2]);
        }
        return ("192", "168", "0");
    }

    public static string GetIpPrefix(string b0, string b1, string b2) => $"{b0.Trim()}.{b1.Trim()}.{b2.Trim()}";

    /// <summary>
    /// The printer address on the band: "23" and any full IPv4 "a.b.c.23" give "{prefix}.23"; ""
    /// stays "" (not configured); anything else is invalid and gives "".
    /// </summary>
    public static string ValidateIpAddress(string deviceId, string prefix)
    {
        var parts = (deviceId ?? "").Trim().Split('.');
        if (parts.Length is 1 or 4 && parts.All(IsOctet))
            return prefix + "." + parts[^1];
        return "";
    }

    private static bool IsOctet(string part) =>
        part.Length is > 0 and <= 3 && part.All(char.IsAsciiDigit) && int.Parse(part) <= 255;
}
