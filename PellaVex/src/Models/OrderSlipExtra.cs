namespace PellaVex.Models;

/// <summary>
/// Multi-select / internal / online-menu detail stored in the single
/// <c>ordering_records.extra_fields</c> TEXT column.
/// </summary>
public sealed class OrderSlipExtra
{
    /// <summary>
    /// All fields default to "" so serialising into the single TEXT column never writes nulls.
    /// </summary>
    public string Type { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>Restaurant-facing note (distinct from <see cref="DeliveryInstruction"/>).</summary>
    public string RestaurantNote { get; set; } = "";
    /// <summary>Rider-facing instruction (door code, leave at gate, etc.).</summary>
    public string DeliveryInstruction { get; set; } = "";
}
