/*
 * Host contract that gives a sync component the tables, menus, categories, zones, layouts, staff,
 * branch and options. It also lets the component find or create orders and items, save incoming
 * tables, print, cancel tables, refresh the selected table and record staff calls.
 */
using PellaVex.Models;

namespace PellaVex.Services;

public interface IPosSyncHost
{
    IReadOnlyList<PosTable> GetTables();
    PosTable FindTable(int tableId);
    PosOrder GetOrCreateOrder(PosTable table);
    IReadOnlyList<MenuItem> GetMenus();
    IReadOnlyList<Category> GetCategories();
    IReadOnlyList<TableZone> GetTableZones();
    IReadOnlyList<ZoneLayout> GetZoneLayouts();
    /// <summary>
    /// Staff entries are typed only as object.
    /// </summary>
    IReadOnlyList<object> GetStaffs();
    Branch Branch { get; }
    SystemOption Options { get; }
    int SelectedTableId { get; }

    MenuItem FindMenuItem(int itemId);
    PosOrderItem CreateOrderItem(MenuItem menu);
    Task PersistIncomingTableAsync(PosTable table, PosOrder order);
    Task PrintUpdatedOrderAsync(PosOrder order);
    Task PrintsKitchenAsync(PosOrder order, string slipType);
    Task CancelTableAsync(int tableId);
    void RefreshSelectedIf(int tableId);
    void SetStaffCall(int tableId, string datetime, string requestCode, string requestLabel);
}
