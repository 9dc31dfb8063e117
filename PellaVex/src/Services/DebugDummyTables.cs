using System.Globalization;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Tables made up when no layout data exists: the default floor of a new install, and the
/// placeholder that keeps a gap in a custom grid.
/// </summary>
public static class DebugDummyTables
{
    /// <summary>Table1..TableN with ids 1..N.</summary>
    public static List<PosTable> CreateWebFallbackTables(int count) =>
        Enumerable.Range(1, count).Select(i =>
        {
            var name = "Table" + i.ToString(CultureInfo.InvariantCulture);
            return new PosTable { Id = i, Name = name, DisplayName = DisplayNameHelper.FromTableName(name) };
        }).ToList();

    /// <summary>An empty grid slot: id 0, no name.</summary>
    public static PosTable CreateEmptyTable() => new();
}
