/*
 * Describes a sale parked for later: HeldSale keeps an id, creation text, item count and total
 * beside a HeldCart, and exposes display strings built with the invariant culture. Only HeldCart
 * carries JSON key names, holding the seller id, cart lines, discount type and value as strings,
 * and discount entries.
 */
using System.Text.Json.Serialization;

namespace PellaVex.Models;

public sealed class HeldSale
{
    public int Id { get; set; }

    public string Created { get; set; } = "";

    public int ItemCount { get; set; }

    public decimal Total { get; set; }

    public HeldCart Cart { get; set; } = new();

    /// <summary>
    /// Pads to at least three digits: Id 7 gives "#007", Id 1234 gives "#1234".
    /// </summary>
    public string NumberText => "#" + Id.ToString("000", System.Globalization.CultureInfo.InvariantCulture);

    public string TimeText
    {
        get
        {
            // Accepts only the exact "yyyy-MM-dd HH:mm:ss" shape; a value whose time part is
            // 14:05:00 shows as "02:05 PM".
            if (!DateTime.TryParseExact(
                    Created,
                    "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out DateTime dt))
            {
                // Any other shape, including empty text, is shown unchanged.
                return Created;
            }

            return dt.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Only exactly 1 is singular, so 0 gives "0 items".
    /// </summary>
    public string ItemCountText => ItemCount == 1
        ? "1 item"
        : $"{ItemCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} items";

    /// <summary>
    /// Rounds to two places: 12.5 gives "RM 12.50".
    /// </summary>
    public string TotalText => "RM " + Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class HeldCart
{
    [JsonPropertyName("sellerPersonId")]
    public int SellerPersonId { get; set; }

    [JsonPropertyName("lines")]
    public List<HeldCartLine> Lines { get; set; } = [];

    [JsonPropertyName("disType")]
    public string DisType { get; set; } = "0";

    [JsonPropertyName("disValue")]
    public string DisValue { get; set; } = "";

    [JsonPropertyName("discountData")]
    public List<PosDiscount> DiscountData { get; set; } = [];
}
