using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// A table row with its open order. OrderMissing marks a table that points at an order row that
/// no longer exists.
/// </summary>
public sealed class TableWithOrder
{
    public PosTable Table { get; init; } = new();
    public PosOrder? Order { get; init; }
    public bool OrderMissing { get; init; }
}
