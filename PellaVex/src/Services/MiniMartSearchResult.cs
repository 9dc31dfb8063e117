/*
 * Holds the outcome of a mini-mart search: the list of hits, an optional weighed-item hit with its
 * price, and an optional exact-barcode hit.
 */
namespace PellaVex.Services;

public sealed class MiniMartSearchResult
{
    /// <summary>
    /// Shared instance with no hits and every optional field null.
    /// </summary>
    public static MiniMartSearchResult Empty { get; } = new() { Hits = Array.Empty<MiniMartHit>() };

    public IReadOnlyList<MiniMartHit> Hits { get; init; } = Array.Empty<MiniMartHit>();
    public MiniMartHit? WeightHit { get; init; }
    public decimal? WeightPrice { get; init; }
    public MiniMartHit? ExactBarcodeHit { get; init; }
}
