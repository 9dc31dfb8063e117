namespace PellaVex.Services;

/// <summary>
/// One catalog item found by a mini-mart search: what the cashier adds (ItemId, ExpireId) and
/// what the hit list shows. A sold-out item is listed but not enabled.
/// </summary>
public sealed class MiniMartHit
{
    public int ItemId { get; init; }
    public int ExpireId { get; init; }
    public bool Enable { get; init; }
    public string Name { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string PriceText { get; init; } = "";
}
