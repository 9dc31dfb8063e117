/*
 * Handles the table and takeout actions of the point-of-sale screen: moving an order to another
 * table, joining and releasing table groups, renaming and recolouring tables, turning a table
 * order into a takeout, reprinting, and cancelling or completing takeouts, plus the IPosSyncHost
 * members that sync code calls. Table orders are held in memory in _ordersByTable, keyed by table
 * id. Most table actions follow the same path: change the table or order, recalculate, persist
 * through _local, update the Floor snapshot, broadcast through _posSync, then refresh the receipt
 * and pay commands. CancelTableAsync deletes the table's stored order and its dictionary entry, so
 * callers copy what they need before calling it.
 */
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    private async Task FinishMoveTableAsync(int toTableId)
    {
        // The pending move source is read and reset to -1 first, so it is used up even when the
        // move is cancelled below.
        var fromId = _moveFromTableId;
        _moveFromTableId = -1;
        var from = Floor.GetSourceTable(fromId);
        var to = Floor.GetSourceTable(toTableId);
        // The destination must be free, with no status and no order id, or nothing is moved.
        if (from == null || to == null || to.Status != EnumTableStatus.None || to.OrderId > 0)
        {
            ShowNotice("Move cancelled");
            return;
        }

        // Moving needs an in-memory source order that has at least one item. An empty or unloaded
        // table cancels the move.
        if (!_ordersByTable.TryGetValue(fromId, out var srcOrder) || srcOrder.Items.Count == 0)
        {
            ShowNotice("Move cancelled");
            return;
        }

        // The creation time is taken before the copy and the cancel, so the moved order keeps the
        // source's age on the floor.
        var createdAt = srcOrder.Created;
        // The copy and the table metadata are taken before CancelTableAsync runs, because that
        // call deletes the source's stored order and removes its entry from _ordersByTable.
        // srcOrder is still usable here only because it is held in a local variable.
        var destOrder = TableOps.CopyOrderForMove(srcOrder, to);
        TableOps.CopyTableMeta(from, to);
        await ((IPosSyncHost)this).CancelTableAsync(fromId);
        destOrder.Created = createdAt;
        _ordersByTable[to.Id] = destOrder;
        await _local.SaveTableOrderAsync(to, destOrder);
        // Created is set again after the save, so the snapshot below gets the source's creation
        // time whatever the save left on the order.
        destOrder.Created = createdAt;
        Floor.ApplyOrderSnapshot(to.Id, destOrder.AmountDue, true, createdAt, destOrder.Id, destOrder.DailyId);
        _posSync.BroadcastSyncTable(to, destOrder);
        ReportTableStatus(to.Id, destOrder.AmountDue);
        // A move slip titled "source -> destination" is printed unless the PrintSkipMove option is
        // on.
        if (!_options.PrintSkipMove)
        {
            var title = $"{from.DisplayName} -> {to.DisplayName}";
            await _print.PrintMoveAsync(destOrder, title, _resource.Items, _options, Branch, to);
        }

        // The destination becomes the selected table, as if the user had picked it, so the receipt
        // shows the moved order.
        Floor.SelectTable(to.Id);
        ApplyTableSelection(Floor.SelectedTable, fromUser: true);
        ShowNotice("Moved to " + to.DisplayName);
    }
    /// <summary>
    /// Joins the tables picked in TablePickWindow onto the host slot's table. A null pick means the
    /// dialog was cancelled and nothing changes.
    /// </summary>
    private async Task JoinTablesAsync(TableSlotViewModel hostSlot)
    {
        if (hostSlot == null)
            return;

        var host = Floor.GetSourceTable(hostSlot.TableId);
        if (host == null)
            return;

        var guestIds = TablePickWindow.Ask(TablePickPurpose.Join, host.Id, Floor);
        if (guestIds == null)
            return;

        // The host gets an order even if it had none, because ApplyJoin and the group total need
        // one on each side.
        var hostOrder = GetOrderForTable(host.Id) ?? _orders.CreateOrder(host.Id, host.DisplayName);
        _ordersByTable[host.Id] = hostOrder;

        // The host's own id is skipped in case the picker returns it. Guests that no longer exist
        // on the floor are skipped too.
        foreach (var guestId in guestIds.Where(id => id != host.Id))
        {
            var guest = Floor.GetSourceTable(guestId);
            if (guest == null)
                continue;

            var guestOrder = GetOrderForTable(guest.Id) ?? _orders.CreateOrder(guest.Id, guest.DisplayName);
            _ordersByTable[guest.Id] = guestOrder;

            TableOps.ApplyJoin(guest, guestOrder, host, hostOrder);

            // Both orders are recalculated after ApplyJoin, then each guest iteration persists the
            // host and the guest and broadcasts the guest. The host is broadcast once, after the
            // loop.
            _orders.Recalc(hostOrder, Branch, _options, EnumTab.Table, _resource.Items);
            _orders.Recalc(guestOrder, Branch, _options, EnumTab.Table, _resource.Items);

            await PersistJoinMemberAsync(host, hostOrder).ConfigureAwait(true);
            await PersistJoinMemberAsync(guest, guestOrder).ConfigureAwait(true);
            _posSync.BroadcastSyncTable(guest, guestOrder);
        }

        RefreshGroupAmountDue(hostOrder);
        // The host's id is passed as the group id, so every table carrying that GroupId has its
        // stored order updated once group totals are set.
        await PersistGroupOrdersAsync(host.Id).ConfigureAwait(true);

        Floor.RebuildSlots();
        _posSync.BroadcastSyncTable(host, hostOrder);
        RefreshPayPanel();
        ShowNotice("Joined -> " + host.DisplayName);
    }

    /// <summary>
    /// The table row is always written. The order is written only when it already has a stored id
    /// (&gt; 0), so an order that CreateOrder just made is not updated here.
    /// </summary>
    private async Task PersistJoinMemberAsync(PosTable table, PosOrder order)
    {
        await _local.UpdateTableAsync(table).ConfigureAwait(true);
        if (order.Id > 0)
            await _local.UpdateOrderAsync(order).ConfigureAwait(true);
    }

    /// <summary>
    /// A group id of zero or below means no group, so nothing is written. Members without an order
    /// or a stored id are skipped.
    /// </summary>
    private async Task PersistGroupOrdersAsync(int groupId)
    {
        if (groupId <= 0)
            return;

        foreach (var member in Floor.GetAllTables().Where(t => t.GroupId == groupId))
        {
            var memberOrder = GetOrderForTable(member.Id);
            if (memberOrder != null && memberOrder.Id > 0)
                await _local.UpdateOrderAsync(memberOrder).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Rebuilds the receipt and re-evaluates all four pay commands after totals change, so the pay
    /// buttons match the new amount.
    /// </summary>
    private void RefreshPayPanel()
    {
        RefreshReceipt();
        RaiseOrderState();
        PayCashCommand.RaiseCanExecuteChanged();
        PayCardCommand.RaiseCanExecuteChanged();
        PayEPayCommand.RaiseCanExecuteChanged();
        PayPrepaidCommand.RaiseCanExecuteChanged();
    }

    private async Task ReleaseJoinAsync(TableSlotViewModel? slot)
    {
        if (slot == null)
            return;

        // The user must confirm before anything is looked up or changed.
        if (!ConfirmDialog.Ask(
                "Release this table from the join group?",
                "Release Join"))
            return;

        var table = Floor.GetSourceTable(slot.TableId);
        var order = GetOrderForTable(slot.TableId);
        if (table == null || order == null)
            return;

        // The group id is read before ReleaseJoin, so the tables left in the group can still be
        // found by it afterwards.
        var groupId = table.GroupId;
        TableOps.ReleaseJoin(table, order);
        _orders.Recalc(order, Branch, _options, EnumTab.Table, _resource.Items);
        await PersistJoinMemberAsync(table, order).ConfigureAwait(true);
        _posSync.BroadcastSyncTable(table, order);

        // A group with at most one table still carrying the id is dissolved. Example: releasing
        // one table of a two-table group leaves a count of 1, so the last member is released too.
        // From a three-table group the count is 2, so only the group total is refreshed.
        if (Floor.GetAllTables().Count(t => t.GroupId == groupId) <= 1)
        {
            // The member list is materialized before the loop, because ReleaseJoin changes each
            // member during the iteration.
            foreach (var member in Floor.GetAllTables().Where(t => t.GroupId == groupId).ToList())
            {
                var memberOrder = GetOrderForTable(member.Id);
                if (memberOrder == null)
                    continue;

                TableOps.ReleaseJoin(member, memberOrder);
                _orders.Recalc(memberOrder, Branch, _options, EnumTab.Table, _resource.Items);
                await PersistJoinMemberAsync(member, memberOrder).ConfigureAwait(true);
                _posSync.BroadcastSyncTable(member, memberOrder);
            }
        }
        else
        {
            // The first member in floor order that has an in-memory order is used to recompute the
            // group total for the rest.
            var primary = Floor.GetAllTables().Where(t => t.GroupId == groupId).Select(t => GetOrderForTable(t.Id)).OfType<PosOrder>()
                .FirstOrDefault();
            if (primary != null)
            {
                RefreshGroupAmountDue(primary);
                await PersistGroupOrdersAsync(groupId).ConfigureAwait(true);
            }
        }

        Floor.RebuildSlots();
        RefreshPayPanel();
        ShowNotice("Join released");
    }

    private async Task RenameTableAsync(TableSlotViewModel? slot)
    {
        if (slot == null) return;
        var table = Floor.GetSourceTable(slot.TableId);
        if (table == null) return;
        // The prompt starts with the current name. A cancelled dialog or a blank or
        // whitespace-only result leaves the table unchanged.
        var prompt = new TextPromptWindow("Rename Table", "Display name", table.DisplayName)
        {
            Owner = Application.Current?.MainWindow
        };
        if (DialogChrome.Show(prompt) != true || string.IsNullOrWhiteSpace(prompt.Result)) return;
        var name = prompt.Result;
        table.DisplayName = name;
        // An in-memory order's RefName is kept in step with the new display name before the name
        // is persisted and broadcast.
        if (_ordersByTable.TryGetValue(table.Id, out var order))
            order.RefName = name;
        await _local.UpdateTableDisplayNameAsync(table.Id, name);
        Floor.RebuildSlots();
        _posSync.BroadcastSyncTable(table, GetOrderForTable(table.Id));
        ApplyTableSelection(Floor.SelectTable(table.Id), fromUser: false);
        ShowNotice(name);
    }

    private async Task ChangeTableTextColorAsync(TableSlotViewModel? slot)
    {
        if (slot == null)
            return;
        var table = Floor.GetSourceTable(slot.TableId);
        if (table == null)
            return;
        var window = new TableTextColorWindow(table.DisplayName, table.TextColor)
        {
            Owner = Application.Current?.MainWindow
        };
        if (DialogChrome.Show(window) != true)
            return;
        // The dialog result is passed through TableTextColors.Normalize before it is stored on the
        // table and in local storage. This change is not broadcast.
        var color = TableTextColors.Normalize(window.Result);
        table.TextColor = color;
        await _local.UpdateTableTextColorAsync(table.Id, color);
        Floor.RebuildSlots();
        ApplyTableSelection(Floor.SelectTable(table.Id), fromUser: false);
    }

    private async Task ChangeToTakeoutAsync(TableSlotViewModel? slot)
    {
        if (slot == null) return;
        // The confirmation is asked before checking for an order, so a table with no items returns
        // silently after the user agrees.
        if (!ConfirmDialog.Ask("Would you like to switch to takeout?", "Takeout")) return;
        if (!_ordersByTable.TryGetValue(slot.TableId, out var order) || order.Items.Count == 0) return;
        var clone = OrderJson.CloneOrder(order);
        // Id 0 makes the clone a new stored order, separate from the table's order, which
        // CancelTableAsync deletes at the end.
        clone.Id = 0;
        clone.Takeout = true;
        // A daily number is issued from the "takeout" sequence only when the copied order has
        // none.
        if (clone.DailyId <= 0) clone.DailyId = _dailySeq.Issue("takeout");
        var takeout = new PosTakeout { Name = "", Status = EnumTableStatus.Ordered, Order = clone };
        // The takeout is added first so it gets an id. That id builds its name, for example id 42
        // becomes "TakeOut42", and the name is written back to the order before the order is
        // saved.
        await _local.AddTakeoutAsync(takeout);
        takeout.Name = $"TakeOut{takeout.Id}";
        clone.RefId = takeout.Id; clone.RefName = takeout.Name;
        await _local.SaveTakeoutOrderAsync(takeout, clone);
        _ordersByTakeout[takeout.Id] = clone;
        Takeouts.Add(new TakeoutCardViewModel(takeout));
        // The table is cleared only after the takeout and its order are stored.
        await ((IPosSyncHost)this).CancelTableAsync(slot.TableId);
        SelectedTab = EnumTab.Takeout; SyncTabs();
        // Takeouts.Last() is the card added above, so the new takeout becomes the selected one.
        OnSelectTakeout(Takeouts.Last()); SyncTicketsFromTakeouts();
        ApplyTakeoutSelection();
        ShowNotice(takeout.Name);
    }
    private async Task ReprintTableOrderAsync(TableSlotViewModel? slot)
    {
        if (slot == null || slot.TableId <= 0)
            return;

        var order = await ResolveTableOrderForReprintAsync(slot).ConfigureAwait(true);
        if (order == null || order.Items.Count == 0)
        {
            ShowNotice("No order to reprint");
            return;
        }

        // For a joined table, the orders of the other group members are merged with this one into
        // a group order. Branch.ServiceCharge is passed in as a decimal.
        if (order.GroupId > 0)
        {
            var members = Floor.GetAllTables()
                .Where(t => t.GroupId == order.GroupId && t.Id != slot.TableId)
                .Select(t => GetOrderForTable(t.Id))
                .OfType<PosOrder>();
            order = TableOps.CreateGroupOrder(order, members, (decimal)Branch.ServiceCharge);
        }

        await _print.ReprintOrderSlipAsync(order, _resource.Items, _options, Branch,
                null, Floor.GetSourceTable(slot.TableId))
            .ConfigureAwait(true);
        ShowNotice("Reprint sent");
    }

    /// <summary>
    /// Prefers the in-memory order when it has items. Otherwise it loads the slot's stored order
    /// and caches it only when that order has items. An empty loaded order is still returned, and
    /// the caller rejects it.
    /// </summary>
    private async Task<PosOrder?> ResolveTableOrderForReprintAsync(TableSlotViewModel slot)
    {
        if (_ordersByTable.TryGetValue(slot.TableId, out var local) && local.Items.Count > 0)
            return local;

        if (slot.OrderId <= 0)
            return null;

        var loaded = await _local.GetOrderAsync(slot.OrderId).ConfigureAwait(true);
        if (loaded != null && loaded.Items.Count > 0)
            _ordersByTable[slot.TableId] = loaded;

        return loaded;
    }

    private async Task ReprintTakeoutAsync(TakeoutCardViewModel? card)
    {
        if (card == null)
            return;

        // Selecting the card first makes it the current order for GetCurrentOrder(create: false).
        // An empty or missing order prints nothing.
        OnSelectTakeout(card);
        var order = GetCurrentOrder(create: false);
        if (order == null || order.Items.Count == 0)
            return;

        var extra = BuildOrderSlipExtra(order);
        await _print.ReprintTakeoutOrderAsync(order, _resource.Items, _options, Branch, extra)
            .ConfigureAwait(true);
        ShowNotice("Reprint sent");
    }

    /// <summary>
    /// Picks the slip extras in this order: pre-order, delivery, takeout. A pre-order is detected
    /// by tab or by "pre-order" in RefName. Delivery takes its phone from the ticket first, takeout
    /// from the takeout card first. A takeout with no phone gets no extras (null).
    /// </summary>
    private OrderSlipExtra? BuildOrderSlipExtra(PosOrder order)
    {
        if (SelectedTab == EnumTab.PreOrder ||
            PrinterFormat.IncludesKeyword(order.RefName, "pre-order"))
            return new OrderSlipExtra
            {
                Type = "preorder",
                Phone = _selectedTicket?.Phone ?? "",
                RestaurantNote = _selectedTicket?.ContactName ?? ""
            };

        if (order.Delivery || SelectedTab == EnumTab.Delivery)
            return new OrderSlipExtra
            {
                Type = "delivery",
                Phone = _selectedTicket?.Phone ?? _selectedTakeout?.Phone ?? ""
            };

        if (order.Takeout || SelectedTab == EnumTab.Takeout)
        {
            var phone = _selectedTakeout?.Phone ?? _selectedTicket?.Phone ?? "";
            return phone.Length == 0 ? null : new OrderSlipExtra { Phone = phone };
        }

        return null;
    }
    private async Task CancelTakeoutAsync(TakeoutCardViewModel? card)
    {
        if (card == null)
            return;

        // The card is selected so CanCancelOrder and CancelOrderAsync act on it. When a normal
        // order cancel is allowed, that path is used instead of deleting the takeout.
        OnSelectTakeout(card);
        if (CanCancelOrder())
        {
            await CancelOrderAsync().ConfigureAwait(true);
            return;
        }

        if (!ConfirmDialog.Ask("Cancel this takeout?", "Takeout"))
            return;

        await CancelTakeoutCoreAsync(card).ConfigureAwait(true);
    }

    private async Task CancelTakeoutCoreAsync(TakeoutCardViewModel card)
    {
        // The stored order is deleted and dropped from the print service only when the takeout has
        // one.
        if (card.Takeout.OrderId > 0)
        {
            await _local.DeleteOrderAsync(card.Takeout.OrderId);
            _print.RemoveLastOrder(card.Takeout.OrderId);
        }

        await _local.DeleteTakeoutAsync(card.Id);
        _ordersByTakeout.Remove(card.Id);
        Takeouts.Remove(card);
        // If the removed card was selected, the first remaining card is selected. With none left,
        // the takeout view is cleared.
        if (_selectedTakeout?.Id == card.Id)
        {
            _selectedTakeout = null;
            if (Takeouts.Count > 0) OnSelectTakeout(Takeouts[0]); else ApplyTakeoutSelection();
        }
        RaisePropertyChanged(nameof(HasTakeouts));
        SyncTicketsFromTakeouts();
        ShowNotice("Takeout cancelled");
    }

    private async Task CompleteTakeoutAsync(TakeoutCardViewModel? card)
    {
        // Only a Paid takeout can be completed. It is marked Completed and updated in storage, not
        // deleted, then removed from the screen like a cancelled one.
        if (card == null || card.Takeout.Status != EnumTableStatus.Paid) return;
        card.Takeout.Status = EnumTableStatus.Completed;
        await _local.UpdateTakeoutAsync(card.Takeout);
        if (card.Takeout.OrderId > 0) _print.RemoveLastOrder(card.Takeout.OrderId);
        _ordersByTakeout.Remove(card.Id);
        Takeouts.Remove(card);
        if (_selectedTakeout?.Id == card.Id)
        {
            _selectedTakeout = null;
            if (Takeouts.Count > 0) OnSelectTakeout(Takeouts[0]); else ApplyTakeoutSelection();
        }
        RaisePropertyChanged(nameof(HasTakeouts));
        SyncTicketsFromTakeouts();
        ShowNotice("Completed");
    }
    public int SelectedSellerPersonId
    {
        get => _selectedSellerPersonId;
        set => SetProperty(ref _selectedSellerPersonId, value);
    }

    public bool ShowSellerPicker => _options.StaffSaleTracking;

    private void RefreshGroupAmountDue(PosOrder order)
    {
        // An ungrouped order gets a group total of zero. Otherwise TableOps computes it from the
        // orders of all tables carrying the same GroupId.
        if (order.GroupId <= 0)
        {
            order.AmountDueGroup = 0;
            return;
        }

        var grouped = Floor.GetAllTables().Where(t => t.GroupId == order.GroupId)
            .Select(t => GetOrderForTable(t.Id)).OfType<PosOrder>();
        TableOps.UpdateAmountDueGroup(order.GroupId, grouped);
    }

    private PosOrder? GetOrderForTable(int tableId)
        => _ordersByTable.TryGetValue(tableId, out var order) ? order : null;

    IReadOnlyList<PosTable> IPosSyncHost.GetTables() => Floor.GetAllTables();

    PosTable? IPosSyncHost.FindTable(int tableId) => Floor.GetSourceTable(tableId);

    public PosTable? FindTableByRefName(string refName)
    {
        // The match ignores case and surrounding spaces, and null is treated as empty. For
        // example, " Table 5 " matches a table named "table 5".
        var wanted = (refName ?? "").Trim().ToLowerInvariant();
        return Floor.GetAllTables().FirstOrDefault(t =>
            (t.DisplayName ?? "").Trim().ToLowerInvariant() == wanted);
    }

    public void ApplyRestoredTable(PosTable table, PosOrder order)
    {
        // The restored order replaces any in-memory one. The floor shows it as occupied only when
        // it has items.
        _ordersByTable[table.Id] = order;
        Floor.ApplyOrderSnapshot(table.Id, order.AmountDue, order.Items.Count > 0, order.Created, order.Id, order.DailyId);
        var live = Floor.GetSourceTable(table.Id);
        if (live != null)
        {
            // Only the group and guest-count fields are copied onto the live floor table. Its
            // other fields stay as they are.
            live.GroupId = table.GroupId;
            live.GuestCount = table.GuestCount;
            live.AdultCount = table.AdultCount;
            live.ChildCount = table.ChildCount;
            live.PartySize = table.PartySize;
        }
        Floor.RebuildSlots();
        // The selection is re-applied only when the restored table is the selected one, so the
        // receipt reflects the restored order.
        if (Floor.SelectedTable?.TableId == table.Id)
            ApplyTableSelection(Floor.SelectTable(table.Id), fromUser: false);
    }

    PosOrder IPosSyncHost.GetOrCreateOrder(PosTable table)
    {
        if (_ordersByTable.TryGetValue(table.Id, out var existing))
            return existing;

        // A new order for a table that already has a stored order takes that id, daily number and
        // creation time, so it points at the same record. A missing creation time becomes "".
        var order = _orders.CreateOrder(table.Id, table.DisplayName);
        if (table.OrderId > 0)
        {
            order.Id = table.OrderId;
            order.DailyId = table.DailyId;
            order.Created = table.Created ?? "";
        }
        _ordersByTable[table.Id] = order;
        return order;
    }

    IReadOnlyList<MenuItem> IPosSyncHost.GetMenus() => _resource.Items;

    IReadOnlyList<Category> IPosSyncHost.GetCategories() => _resource.Categories;

    IReadOnlyList<TableZone> IPosSyncHost.GetTableZones() => Floor.Zones.ToList();

    IReadOnlyList<ZoneLayout> IPosSyncHost.GetZoneLayouts() => Floor.GetLayouts();

    IReadOnlyList<object> IPosSyncHost.GetStaffs() => [];

    Branch IPosSyncHost.Branch => Branch;

    SystemOption IPosSyncHost.Options => _options;

    int IPosSyncHost.SelectedTableId => Floor.SelectedTable?.TableId ?? 0;

    MenuItem? IPosSyncHost.FindMenuItem(int itemId)
        => _resource.Items.FirstOrDefault(x => x.ResolvedId == itemId);

    PosOrderItem IPosSyncHost.CreateOrderItem(MenuItem menu)
        => _orders.CreateOrderItem(menu, Branch, 1, false);

    async Task IPosSyncHost.PersistIncomingTableAsync(PosTable table, PosOrder order)
    {
        // Incoming orders get their item lines set and totals recalculated. Updated is cleared
        // before saving, caching, updating the floor and broadcasting.
        OrderService.SetOrderItemLine(order);
        _orders.Recalc(order, Branch, _options, EnumTab.Table, _resource.Items);
        order.Updated = false;
        _ordersByTable[table.Id] = order;
        await _local.SaveTableOrderAsync(table, order);
        Floor.ApplyOrderSnapshot(table.Id, order.AmountDue, order.Items.Count > 0,
            order.Created, order.Id, order.DailyId);
        _posSync.BroadcastSyncTable(table, order);
        // An order with no items reports an amount of 0, whatever AmountDue holds.
        ReportTableStatus(table.Id, order.Items.Count == 0 ? 0 : order.AmountDue);
    }

    Task IPosSyncHost.PrintUpdatedOrderAsync(PosOrder order) =>
        _print.PrintUpdatedOrderAsync(order, _resource.Items, _options, Branch, EnumTab.Table, null);

    Task IPosSyncHost.PrintsKitchenAsync(PosOrder order, string slipType) =>
        _print.PrintsKitchenAsync(order, slipType, _resource.Items, _options, Branch, EnumTab.Table, "");

    async Task IPosSyncHost.CancelTableAsync(int tableId)
    {
        var table = Floor.GetSourceTable(tableId);
        if (table == null)
            return;

        // Deletes the stored order and its last-order print entry, resets the table in storage,
        // drops the in-memory order, zeroes the floor snapshot and broadcasts an empty order.
        var orderId = table.OrderId;
        if (orderId > 0)
        {
            await _local.DeleteOrderAsync(orderId);
            _print.RemoveLastOrder(orderId);
        }

        await _local.ResetPaidTableAsync(table);
        _ordersByTable.Remove(tableId);
        Floor.ApplyOrderSnapshot(tableId, 0m, false, "", 0, 0);
        _posSync.BroadcastSyncTable(table, PosSyncMapper.CreateEmptyOrder(table));
        ReportTableStatus(tableId, 0m);

        // The receipt is refreshed only when the cleared table is the selected one.
        if (Floor.SelectedTable?.TableId == tableId)
        {
            RefreshReceipt();
            RaiseOrderState();
        }
    }

    void IPosSyncHost.RefreshSelectedIf(int tableId)
    {
        if (Floor.SelectedTable?.TableId != tableId)
            return;
        RefreshReceipt();
        RaiseOrderState();
        PayCashCommand.RaiseCanExecuteChanged();
        PayCardCommand.RaiseCanExecuteChanged();
        PayEPayCommand.RaiseCanExecuteChanged();
        PayPrepaidCommand.RaiseCanExecuteChanged();
    }

    void IPosSyncHost.SetStaffCall(int tableId, string datetime, string requestCode, string requestLabel)
    {
        // Trim removes the trailing space left when the request label is empty.
        ShowNotice($"Call table {tableId} {requestLabel}".Trim());
        AppLog.Info($"[WS] staff call tableId={tableId} at={datetime} code={requestCode} {requestLabel}");

        // HashSet.Add returns false for a table already in the set, so the ring sounds only once
        // per calling table. The repeat timer is started only if it is not already running.
        if (tableId > 0 && _staffCallTableIds.Add(tableId))
        {
            _audio.Play("ring");
            if (!_staffCallRingTimer.IsEnabled)
                _staffCallRingTimer.Start();
        }
    }

    public bool ShowClearTablesAction => BranchSn == 3;

    public bool ShowScreenPreview => Branch.IsDemo == 1 || BranchSn == 116;

    public string WindowSizeText
    {
        get => _windowSizeText;
        private set => SetProperty(ref _windowSizeText, value);
    }

    public void UpdateWindowSize(double width, double height)
    {
        // Zero or negative sizes are ignored. Sizes are rounded, so 1279.6 by 800.2 shows as
        // "1280×800".
        if (width <= 0 || height <= 0) return;
        WindowSizeText = $"{Math.Round(width)}×{Math.Round(height)}";
    }

    public bool ShowDeliveryAction => _options.UseDelivery;

    public bool ShowPreOrderAction => _options.UsePreOrder;

    public bool ShowReservationAction => _options.UseReserve;

    public bool ShowQrAction => _options.UseQrMenu && !IsMartOnly;

    public int PreOrderCount
    {
        get => _preOrderCount;
        private set
        {
            // The badge, count text and alert properties are raised only when the count actually
            // changes.
            if (SetProperty(ref _preOrderCount, value))
            {
                RaisePropertyChanged(nameof(ShowPreOrderBadge));
                RaisePropertyChanged(nameof(PreOrderCountText));
                RaisePropertyChanged(nameof(PreOrderActionAlert));
            }
        }
    }
}
