using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// The mini-mart's lookups over the menu: the item number is the barcode. A weighed label is an
/// EAN-13 starting with "2": two prefix digits, the item's five-digit code, the price in cents
/// (five digits) and a check digit, so "2012345012507" is item 12345 at 12.50.
/// </summary>
public static class MiniMartCatalog
{
    public static bool IsMartOnly(string serviceType) => serviceType == EnumServiceType.Mart;

    /// <summary>The items the cashier can sell: every item not deleted.</summary>
    public static IReadOnlyList<MenuItem> MartItems(IReadOnlyList<MenuItem> items) =>
        items.Where(item => item.Deleted == 0).ToList();

    public static MiniMartSearchResult Search(IReadOnlyList<MenuItem> items, string keyword)
    {
        var key = (keyword ?? "").Trim();
        if (key.Length == 0)
            return MiniMartSearchResult.Empty;

        var exact = items.FirstOrDefault(item => string.Equals((item.ItemNumber ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
        var hits = items
            .Where(item => MenuNames.Matches(item, key) || (item.ItemNumber ?? "").Contains(key, StringComparison.OrdinalIgnoreCase))
            .Select(Hit)
            .ToList();
        // A code that is itself an item number is that item, not a weighed label.
        if (exact is null && IsWeightLabel(key))
        {
            var code = key[2..7].TrimStart('0');
            var weighed = items.FirstOrDefault(item => (item.ItemNumber ?? "").Trim().TrimStart('0') == code && code.Length > 0);
            if (weighed is not null)
            {
                return new MiniMartSearchResult
                {
                    Hits = hits,
                    WeightHit = Hit(weighed),
                    WeightPrice = int.Parse(key[7..12], CultureInfo.InvariantCulture) / 100m,
                };
            }
        }

        return new MiniMartSearchResult { Hits = hits, ExactBarcodeHit = exact is null ? null : Hit(exact) };
    }

    private static bool IsWeightLabel(string key) => key.Length == 13 && key[0] == '2' && key.All(char.IsAsciiDigit);

    private static MiniMartHit Hit(MenuItem item) => new()
    {
        ItemId = item.ResolvedId,
        Enable = item.OutOfStock != 1,
        Name = item.ResolvedName,
        Barcode = item.ItemNumber ?? "",
        PriceText = Money.FormatRm((decimal)item.ResolvedPrice),
    };
}
