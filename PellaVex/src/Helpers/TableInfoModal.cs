using System.Globalization;
using PellaVex.Services;

namespace PellaVex.Helpers;

/// <summary>
/// What the table info dialog shows about one table, and the table's QR menu link: the same link
/// the QR print puts on paper, so the two never differ in branch or table number.
/// </summary>
public sealed class TableInfoModal
{
    public int TableId { get; init; }
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public int ZoneId { get; init; }
    public string ZoneName { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public int GroupId { get; init; }
    public int OrderId { get; init; }
    public int TableNo { get; init; }
    public string QrUrl { get; init; } = "";

    public static TableInfoModal Create(int tableId, string name, string displayName, int zoneId, string zoneName,
        string statusLabel, int groupId, int orderId, int branchSn, string lang)
    {
        var tableNo = ParseQrTableNo(name);
        return new TableInfoModal
        {
            TableId = tableId,
            Name = name,
            DisplayName = displayName,
            ZoneId = zoneId,
            ZoneName = zoneName,
            StatusLabel = statusLabel,
            GroupId = groupId,
            OrderId = orderId,
            TableNo = tableNo,
            // Shown on screen, so the menu opens in the cashier's language.
            QrUrl = BuildQrUrl(branchSn, tableNo, lang),
        };
    }

    /// <summary>
    /// The QR carries the logical table number from the name's digits ("Table12" is 12), as QR
    /// orders are matched back to tables; a name without digits gives 0.
    /// </summary>
    public static int ParseQrTableNo(string name) =>
        int.TryParse(OnlineOrderMapper.DigitsFromName(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var no)
            ? no
            : 0;

    /// <summary>Same link form as the takeout QR; a negative branch id is clamped to 0.</summary>
    public static string BuildQrUrl(int branchSn, int tableNo, string lang = "en") =>
        $"https://menu.example/Menu/listup?s={Math.Max(0, branchSn)}&t={tableNo}&lang={lang}";
}
