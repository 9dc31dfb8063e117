using System.Collections.Generic;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>Target table and the order lines moved to it.</summary>
public readonly record struct SeparateMove(
    int TableId,
    IReadOnlyList<PosOrderItem> Items);
