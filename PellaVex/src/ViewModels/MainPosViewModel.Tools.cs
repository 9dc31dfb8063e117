/*
 * Holds the table and More-menu tool actions of the main POS screen: splitting a table's bill onto
 * a free split table and undoing it, reserving tables, and the option, staff, report, setup,
 * backup and data-wipe dialogs. Table actions follow one path: read the table from Floor and its
 * order from _ordersByTable, move items with TableOps, recalculate through _orders, save through
 * _local, refresh the floor tile with ApplyOrderSnapshot and broadcast through _posSync. The
 * More-menu entries close the menu before opening their dialog. Server actions need a non-empty
 * access token, and destructive ones pass ConfirmDialog and then DataWipeGuard before anything is
 * deleted.
 */
using System.Linq;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;
using PellaVex.ViewModels;
namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    /// <summary>
    /// Moves the items the user picks from a plain table's order onto a new order on a free split
    /// table, then recalculates, saves and broadcasts both sides.
    /// </summary>
    private async Task SplitBillAsync(TableSlotViewModel slot)
    {
        // Split slots and grouped tables cannot be split, and a table with no order or an empty
        // order has nothing to move.
        if (slot == null || slot.IsSplit || slot.GroupId > 0) return;
        if (!_ordersByTable.TryGetValue(slot.TableId, out var fromOrder) || fromOrder.Items.Count == 0) return;
        var fromTable = Floor.GetSourceTable(slot.TableId);
        // A non-zero Split marks a split table, so the source must be a base table.
        if (fromTable == null || fromTable.Split != 0) return;

        // The destination is the free split table with the lowest Id, meaning Split != 0 and no
        // order (OrderId <= 0). With split tables 101 busy and 102 and 103 free, 102 is chosen.
        var dest = Floor.GetAllTables()
            .Where(t => t.Split != 0 && t.OrderId <= 0)
            .OrderBy(t => t.Id)
            .FirstOrDefault();
        if (dest == null) { ShowNotice("Split bills are full"); return; }

        // The dialog receives the source items and returns the chosen ones in Moved; a cancelled
        // dialog or an empty selection leaves both tables untouched.
        var win = new SeparateMoveWindow(slot.DisplayName, dest.DisplayName, fromOrder.Items)
        {
            Owner = Application.Current?.MainWindow
        };
        if (DialogChrome.Show(win) != true || win.Moved.Count == 0) return;

        // The new order carries the source table's name and a fresh daily number from the "order"
        // sequence.
        var destOrder = _orders.CreateOrder(dest.Id, fromTable.DisplayName);
        destOrder.DailyId = _dailySeq.Issue("order");
        // The destination here is always new, so copyOpenMeta is true; realign is false because
        // both orders are renumbered once below, after the discounts are copied.
        TableOps.SeparateItems(fromOrder, destOrder, win.Moved,
            copyOpenMeta: true, realign: false);
        TableOps.CopyPercentDiscounts(fromOrder, destOrder);

        // These three fields link the split table to its source table and order; UndoSplitAsync
        // reads them to send items back and clears them afterwards.
        dest.SplitFromTable = fromTable.Id;
        dest.SplitFromOrder = fromOrder.Id;
        dest.SplitFromName = fromTable.DisplayName;

        TableOps.ReAlignLines(fromOrder);
        TableOps.ReAlignLines(destOrder);
        // Both orders are recalculated because one lost items and the other gained them, and
        // AmountDue must be current before the save and the floor snapshot.
        _orders.Recalc(fromOrder, Branch, _options, tab: EnumTab.Table, _resource.Items);
        _orders.Recalc(destOrder, Branch, _options, tab: EnumTab.Table, _resource.Items);
        // The new order is registered before saving so later lookups by table id already find it.
        _ordersByTable[dest.Id] = destOrder;

        await _local.SaveTableOrderAsync(dest, destOrder).ConfigureAwait(true);
        Floor.ApplyOrderSnapshot(dest.Id, destOrder.AmountDue, destOrder.Items.Count > 0,
            destOrder.Created, destOrder.Id, destOrder.DailyId);
        _posSync.BroadcastSyncTable(dest, destOrder);
        // When every item moved, the source table is cancelled rather than saved with an empty
        // order.
        if (fromOrder.Items.Count == 0)
        {
            await CancelSourceTableAfterMoveAsync(fromTable.Id).ConfigureAwait(true);
        }
        else
        {
            await _local.SaveTableOrderAsync(fromTable, fromOrder).ConfigureAwait(true);
            // The items flag is true here because this branch only runs when the source still has
            // items.
            Floor.ApplyOrderSnapshot(fromTable.Id, fromOrder.AmountDue, true,
                fromOrder.Created, fromOrder.Id, fromOrder.DailyId);
            _posSync.BroadcastSyncTable(fromTable, fromOrder);
        }

        RefreshReceipt();
        ShowNotice("Split");
    }

    /// <summary>
    /// Reverses a split: every remaining item of the split table goes back to its source table,
    /// into the original order when it is still there or into a new one, and the split table is
    /// then cancelled.
    /// </summary>
    private async Task UndoSplitAsync(TableSlotViewModel slot)
    {
        if (slot == null || !slot.IsSplit) return;
        var splitTable = Floor.GetSourceTable(slot.TableId);
        // The split table must still hold an open order with items, or there is nothing to return.
        if (splitTable == null || splitTable.Split == 0 || splitTable.OrderId <= 0) return;
        if (!_ordersByTable.TryGetValue(splitTable.Id, out var splitOrder) || splitOrder.Items.Count == 0) return;

        var source = Floor.GetSourceTable(splitTable.SplitFromTable);
        // The recorded source must still exist and be a base table.
        if (source == null || source.Split != 0)
        {
            ShowNotice("Original table is missing");
            return;
        }
        _ordersByTable.TryGetValue(source.Id, out var sourceOrder);
        // The source order is reused only when its Id matches the order saved at split time. If
        // the source table now holds some other open order, the undo is refused instead of merging
        // into it.
        bool reopenSourceOrder = sourceOrder != null && sourceOrder.Id > 0
            && sourceOrder.Id == splitTable.SplitFromOrder;
        if (source.OrderId > 0 && !reopenSourceOrder)
        {
            ShowNotice("The original table has another order");
            return;
        }

        // Only lines with a positive count return, and each passes through OrderJson.CloneItem
        // before it is moved.
        var moved = splitOrder.Items
            .Where(item => item.Count > 0)
            .Select(item => Helpers.OrderJson.CloneItem(item))
            .ToList();
        // Without a matching order, a new one is created for the source table with a new daily
        // number and the split order's percent discounts.
        if (!reopenSourceOrder)
        {
            sourceOrder = _orders.CreateOrder(source.Id, source.DisplayName);
            sourceOrder.DailyId = _dailySeq.Issue("order");
            TableOps.CopyPercentDiscounts(splitOrder, sourceOrder);
        }
        // The service charge flag and open time are only copied into a new order. A reopened
        // order keeps its own.
        TableOps.SeparateItems(splitOrder, sourceOrder, moved,
            copyOpenMeta: !reopenSourceOrder, realign: false);
        TableOps.ReAlignLines(sourceOrder);
        TableOps.ReAlignLines(splitOrder);
        // Only the source order is recalculated; the split order is cancelled a few steps later.
        _orders.Recalc(sourceOrder, Branch, _options, tab: EnumTab.Table, _resource.Items);

        _ordersByTable[source.Id] = sourceOrder;
        await _local.SaveTableOrderAsync(source, sourceOrder).ConfigureAwait(true);
        Floor.ApplyOrderSnapshot(source.Id, sourceOrder.AmountDue, sourceOrder.Items.Count > 0,
            sourceOrder.Created, sourceOrder.Id, sourceOrder.DailyId);
        _posSync.BroadcastSyncTable(source, sourceOrder);

        // The back-reference is cleared before cancelling, so the freed split table carries no
        // link into its next split.
        splitTable.SplitFromTable = 0;
        splitTable.SplitFromOrder = 0;
        splitTable.SplitFromName = "";
        await CancelSourceTableAfterMoveAsync(splitTable.Id).ConfigureAwait(true);

        RefreshReceipt();
        ShowNotice("Split undone");
    }

    /// <summary>
    /// Books a table after asking for a time, prefilled with the current HH:mm, and a phone number.
    /// </summary>
    private async Task ReserveTableAsync(TableSlotViewModel slot)
    {
        if (slot == null) return;
        var table = Floor.GetSourceTable(slot.TableId);
        if (table == null) return;
        var time = new TextPromptWindow("Reservation", "Time (HH:mm)", DateTime.Now.ToString("HH:mm"), false)
        {
            Owner = Application.Current?.MainWindow
        };
        // Cancelling the time prompt stops the reservation before any change.
        if (DialogChrome.Show(time) != true) return;
        var tel = new TextPromptWindow("Reservation", "Phone", "", false)
        {
            Owner = Application.Current?.MainWindow
        };
        DialogChrome.Show(tel);
        table.Status = EnumTableStatus.Booking;
        // Reserved stores four comma-separated fields: time, phone and two zeros. Time 19:30 and
        // phone 555 give "19:30,555,0,0".
        table.Reserved = time.Result + "," + tel.Result + ",0,0";
        await _local.UpdateTableMetaAsync(table).ConfigureAwait(true);
        // Slots are rebuilt so the booking status shows, and the same table is reselected as a
        // non-user selection.
        Floor.RebuildSlots();
        ApplyTableSelection(Floor.SelectTable(table.Id), fromUser: false);
        ShowNotice("Reserved");
    }

    private async Task CancelReservationAsync(TableSlotViewModel slot)
    {
        if (slot == null) return;
        var table = Floor.GetSourceTable(slot.TableId);
        if (table == null) return;
        // Undoes ReserveTableAsync by clearing both the status and the reservation string.
        table.Status = EnumTableStatus.None;
        table.Reserved = "";
        await _local.UpdateTableMetaAsync(table).ConfigureAwait(true);
        Floor.RebuildSlots();
        ApplyTableSelection(Floor.SelectTable(table.Id), fromUser: false);
        ShowNotice("Reservation cancelled");
    }

    /// <summary>
    /// Opens the options dialog; on OK the options are persisted and pushed to the layout, floor
    /// timers, printer keep-alive, window mode and customer display.
    /// </summary>
    private void OpenSystemOptions()
    {
        MoreMenuOpen = false;
        // SaveBranchSstAsync is passed as a callback so the dialog can store SST settings on the
        // server while it is open.
        var win = new SystemOptionsWindow(_options, Branch.Sst, Branch.SstId, SaveBranchSstAsync, Branch.Sn)
        {
            Owner = Application.Current?.MainWindow
        };
        if (DialogChrome.Show(win) != true) return;
        _optionService.Save(_options);
        // Announcing PosScreenLayout lets bindings pick up a layout change before the floor
        // receives the new mode.
        RaisePropertyChanged(nameof(PosScreenLayout));
        Floor.LayoutMode = _options.LayoutMode;
        Floor.RefreshTimes();
        RelayoutTablesCommand.RaiseCanExecuteChanged();
        // The LAN keep-alive interval is in seconds, taken from the saved options.
        _printerService.ApplyLanKeepAliveConfig(_options.LanKeepAliveIntervalSec, true);
        if (Application.Current?.MainWindow is MainWindow main)
            main.ApplyWindowMode(_options);
        // The idle screen is reapplied only when the customer display is not showing a bill, so a
        // bill in progress stays on screen.
        if (!_customerDisplay.ViewModel.IsBill) _customerDisplay.ShowIdle();
        RefreshBusinessFlagsAsync();
        ShowNotice("Options saved. Restart POS to apply tab changes.");
    }

    /// <summary>
    /// Posts the SST rate and id as form fields and returns null on success or an error text on
    /// failure, falling back to "Save failed" when the server gives none.
    /// </summary>
    private async Task<string?> SaveBranchSstAsync(int sst, string sstId)
    {
        var fields = new Dictionary<string, string>
        {
            ["sst"] = sst.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["sstId"] = sstId
        };
        var res = await _auth.Api.PostFormAsync("/Branch/saveSst", fields, _session.AccessToken!)
            .ConfigureAwait(true);
        if (!res.Status)
            return string.IsNullOrWhiteSpace(res.Error) ? "Save failed" : res.Error;
        // Branch values change only after the server accepts them, and the session then stores the
        // updated branch.
        Branch.Sst = sst;
        Branch.SstId = sstId;
        _session.Save(Branch);
        AppLog.Info($"[SST] saved sst={sst} sstId={sstId}");
        ShowNotice("SST saved");
        return null;
    }

    private void OpenStaffAttendance()
    {
        MoreMenuOpen = false;
        // The attendance view model gets a callback that opens the schedule manager anchored at
        // the business date StaffScheduleCodec derives from now.
        var win = new StaffAttendanceWindow(new StaffAttendanceViewModel(_auth.Api, _session, _options,
            () => OpenManageSchedule(StaffScheduleCodec.BusinessDate(DateTime.Now))));
        DialogChrome.Show(win);
    }

    /// <summary>
    /// A null anchorDay is passed through unchanged to the schedule view model.
    /// </summary>
    private void OpenManageSchedule(DateTime? anchorDay = null)
    {
        MoreMenuOpen = false;
        var win = new ManageScheduleWindow(new StaffScheduleViewModel(_auth.Api, _session, _local, _options, anchorDay));
        DialogChrome.Show(win);
    }

    private void OpenMallReport()
    {
        MoreMenuOpen = false;
        DialogChrome.Show(new MallReportWindow(new MallReportViewModel(_saleRepo, Branch)));
    }

    private void OpenEinvoice()
    {
        MoreMenuOpen = false;
        DialogChrome.Show(new EinvoiceListWindow(new EinvoiceListViewModel(_saleRepo, Branch)));
    }

    private void OpenTroubleshooting()
    {
        MoreMenuOpen = false;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://support.example/main/troubleshooting", UseShellExecute = true }); }
        catch (Exception ex) { ShowNotice("Could not open troubleshooting: " + ex.Message); }
    }

    /// <summary>
    /// Runs a typed maintenance command: RT resets all tables, RS deletes all local sales, and any
    /// other text is reported as unknown. Matching is exact, so "rt" is unknown.
    /// </summary>
    private void OpenCommandConsole()
    {
        MoreMenuOpen = false;
        var win = new CommandWindow { Owner = Application.Current?.MainWindow };
        if (DialogChrome.Show(win) != true) return;
        var command = win.CommandText;
        if (command == "RT") { ClearAllTablesAsync(); return; }
        if (command == "RS") { ClearAllSalesAsync(); return; }
        ShowNotice("Unknown command " + command);
    }

    private async Task ClearAllTablesAsync()
    {
        if (ConfirmDialog.Ask("Reset All Tables?", "COMMAND RT") != true) return;
        // The tables are copied with ToList first, so cancelling does not walk Floor's live
        // sequence; only tables with a positive Id are cancelled, one after another.
        foreach (var table in Floor.GetAllTables().Where(t => t.Id > 0).ToList())
            await CancelSourceTableAfterMoveAsync(table.Id).ConfigureAwait(true);
        // The slots are rebuilt once after the loop rather than after each table.
        Floor.RebuildSlots();
        ShowNotice("All tables reset");
    }

    private async Task ClearAllSalesAsync()
    {
        if (ConfirmDialog.Ask("Reset All Sales?", "COMMAND RS") != true) return;
        // A second gate after the confirm dialog: DataWipeGuard's check must pass before any sale
        // is deleted.
        if (!await DataWipeGuard.ConfirmWipeAsync(_saleRepo, "RESET ALL SALES"))
        { ShowNotice("Cancelled or wrong password"); return; }
        await _saleRepo.DeleteAllSalesAsync().ConfigureAwait(true);
        ShowNotice("All local sales deleted");
    }

    /// <summary>
    /// Reapplies the current language to every menu and tab and to the five texts bound directly in
    /// the view. Visible menus are refreshed after the menus are renamed, so the refreshed list
    /// uses the new names.
    /// </summary>
    private void ApplyUiLanguage()
    {
        foreach (var menu in _allMenus)
            menu.ApplyLanguage();
        RefreshVisibleMenus();
        foreach (var tab in Tabs)
            tab.ApplyLanguage();
        RaisePropertyChanged(nameof(PlaceholderTabTitle));
        RaisePropertyChanged(nameof(OrderButtonText));
        RaisePropertyChanged(nameof(MenuOrderButtonText));
        RaisePropertyChanged(nameof(DualScreenLabel));
        RaisePropertyChanged(nameof(MoreTableLayoutText));
    }

    private void SelectLanguage()
    {
        MoreMenuOpen = false;
        var win = new LanguageWindow(UiText.LoadSavedLang()) { Owner = Application.Current?.MainWindow };
        if (DialogChrome.Show(win) != true) return;
        // Only the saved language changes here; ApplyUiLanguage is not called.
        UiText.SaveLang(win.SelectedLang);
        ShowNotice(UiText.Tr("COMMON.select-language") + " " + win.SelectedLang);
    }

    /// <summary>
    /// First-time setup: rebuilds the table list from the chosen count and start number, writes a
    /// setup.json marker, reloads menus and floor, then opens printer settings.
    /// </summary>
    private async Task SetupAsync()
    {
        MoreMenuOpen = false;
        var win = new SetupWindow { Owner = Application.Current?.MainWindow };
        if (DialogChrome.Show(win) != true) return;
        var existing = await _local.GetTablesAsync().ConfigureAwait(true);
        // Confirmation is asked only when tables already exist, since those are replaced.
        if (existing.Count > 0 && ConfirmDialog.Ask("Existing tables will be replaced with the new table count. Continue?", "SETUP") != true)
            return;
        try
        {
            await _local.SyncTablesAsync(win.TableCount, win.StartFrom).ConfigureAwait(true);
            AppPaths.EnsureDirectory();
            System.IO.File.WriteAllText(AppPaths.GetFile("setup.json"), "done");
            // A failed menu reload is not thrown; it only changes the final notice, because the
            // tables are already saved.
            var menusOk = await ReloadMenusAsync().ConfigureAwait(true);
            await ReloadFloorAsync().ConfigureAwait(true);
            OpenPrinterSettings();
            ShowNotice(menusOk ? "Setup Completed. Please restart POS." : "Tables saved. Menu sync failed. Please restart POS.");
        }
        catch (Exception ex)
        {
            // Any failure in the setup steps is logged and shown, and steps after the failing one
            // are skipped.
            AppLog.Warn("[Setup] " + ex.Message);
            ShowNotice("Setup failed: " + ex.Message);
        }
    }

    private async Task DeveloperAsync()
    {
        MoreMenuOpen = false;
        try
        {
            // Ensures the extra database columns; the outcome is shown as a short notice and any
            // error is logged.
            await _local.EnsureDeveloperColumnsAsync().ConfigureAwait(true);
            ShowNotice("Success!!");
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Developer] " + ex.Message);
            ShowNotice("Error update!!");
        }
    }

    private async Task ExportTablesAsync()
    {
        MoreMenuOpen = false;
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            ShowNotice("Login required");
            return;
        }
        try
        {
            // The local tables are exported as JSON and sent as the single form field p_items; a
            // false Status and an exception both show "Update Failed".
            var json = await _local.ExportTablesJsonAsync().ConfigureAwait(true);
            var res = await _auth.Api.PostFormAsync("/Exports/items",
                new[] { System.Collections.Generic.KeyValuePair.Create("p_items", json) },
                _session.AccessToken!).ConfigureAwait(true);
            ShowNotice(res.Status ? "Success!!" : "Update Failed");
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ExportTables] " + ex.Message);
            ShowNotice("Update Failed");
        }
    }

    private async Task ExportSchemaAsync()
    {
        MoreMenuOpen = false;
        if (string.IsNullOrEmpty(_session.AccessToken))
        {
            ShowNotice("Login required");
            return;
        }
        try
        {
            // The schema JSON goes as the single form field p_data; failures are logged and shown
            // as "Error update!!".
            var json = await _local.ExportSchemaJsonAsync().ConfigureAwait(true);
            var res = await _auth.Api.PostFormAsync("/Verify/schema",
                new[] { System.Collections.Generic.KeyValuePair.Create("p_data", json) },
                _session.AccessToken!).ConfigureAwait(true);
            ShowNotice(res.Status ? "Success!!" : "Error update!!");
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ExportSchema] " + ex.Message);
            ShowNotice("Error update!!");
        }
    }

    private async Task ImportSalesAsync()
    {
        MoreMenuOpen = false;
        if (string.IsNullOrEmpty(_session.AccessToken)) { ShowNotice("Login required"); return; }
        var lang = UiText.CurrentLang;
        // The consent text is picked by the current UI language, "ko" or "cn", and otherwise
        // English.
        var consent = lang == "ko" ? "데이터 이전 작업을 진행하시겠습니까? 개발자의 동의 없이 진행하지 마십시요"
            : lang == "cn" ? "您想继续进行数据迁移吗未经开发者同意请勿进行"
            : "Would you like to proceed with data migration? Please Do not proceed without the consent of the developer";
        if (ConfirmDialog.Ask(consent, "IMPORT SALES") != true) return;
        if (!await DataWipeGuard.ConfirmWipeAsync(_saleRepo, "IMPORT SALES"))
        { ShowNotice("Cancelled or wrong password"); return; }
        try
        {
            ShowNotice("Import sales...");
            // The returned count of imported sales goes into the success notice.
            var n = await BackupRecoveryService.ImportSalesAsync(_auth.Api, _saleRepo, _session.AccessToken!).ConfigureAwait(true);
            ShowNotice($"Success. Sales {n}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ImportSales] " + ex.Message);
            ShowNotice(ex.Message);
        }
    }

    private async Task BackupToServerAsync()
    {
        MoreMenuOpen = false;
        if (string.IsNullOrEmpty(_session.AccessToken)) { ShowNotice("Login required"); return; }
        try
        {
            ShowNotice("Backup...");
            // The service's returned message is shown as given.
            var msg = await BackupRecoveryService.UploadAsync(_auth.Api, _local, _session.AccessToken!);
            ShowNotice(msg);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Backup] " + ex.Message);
            ShowNotice("Backup failed: " + ex.Message);
        }
    }

    private async Task RecoverFromServerAsync()
    {
        MoreMenuOpen = false;
        if (string.IsNullOrEmpty(_session.AccessToken)) { ShowNotice("Login required"); return; }
        var lang = UiText.CurrentLang;
        var consent = lang == "ko" ? "데이터 이전 작업을 진행하시겠습니까? 개발자의 동의 없이 진행하지 마십시요"
            : lang == "cn" ? "您想继续进行数据迁移吗未经开发者同意请勿进行"
            : "Would you like to proceed with data migration? Please Do not proceed without the consent of the developer";
        if (ConfirmDialog.Ask(consent, "RECOVERY") != true) return;
        if (!await DataWipeGuard.ConfirmWipeAsync(_saleRepo, "RECOVERY"))
        { ShowNotice("Cancelled or wrong password"); return; }
        try
        {
            ShowNotice("Recovery...");
            // After the download the floor is reloaded, since recovery can change the tables. The
            // notice shows imported over remote sales, so 95 of 100 reads "95/100".
            var result = await BackupRecoveryService.DownloadAsync(_auth.Api, _local, _saleRepo, _session.AccessToken!);
            await ReloadFloorAsync().ConfigureAwait(true);
            ShowNotice($"Success. Tables {result.Tables}, sales {result.SalesImported}/{result.SalesRemote}. Restart POS to apply settings.");
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Recovery] " + ex.Message);
            ShowNotice("Recovery failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes orders and sales between two fixed timestamps from the local order store and the
    /// sale repository, after the confirm dialog and DataWipeGuard.
    /// </summary>
    private async Task ClearPastDataAsync()
    {
        MoreMenuOpen = false;
        if (ConfirmDialog.Ask("Delete data. Do not proceed without developer approval. Would you like to proceed?",
            "Clear Past Data") != true)
            return;
        if (!await DataWipeGuard.ConfirmWipeAsync(_saleRepo, "CLEAR PAST DATA"))
        { ShowNotice("Cancelled or wrong password"); return; }
        await _local.DeleteOrdersRangeAsync("2021-09-01 00:00:00", "2022-12-31 00:00:00").ConfigureAwait(true);
        await _saleRepo.DeleteSalesRangeAsync("2021-09-01 00:00:00", "2022-12-31 00:00:00").ConfigureAwait(true);
        ShowNotice("Success");
    }

    private async Task EditTablesAsync()
    {
        MoreMenuOpen = false;
        if (!CanEditTables) return;
        // Only base tables with a positive Id, ordered by Id, give the current first and last
        // numbers shown in the dialog.
        var tables = Floor.GetAllTables().Where(t => t.Id > 0 && t.Split == 0).OrderBy(t => t.Id).ToList();
        int startNo = FirstTableNo(tables.FirstOrDefault()?.Name);
        int endNo = FirstTableNo(tables.LastOrDefault()?.Name);
        // Branch.Pospw is passed to the dialog along with the current range.
        var win = new EditTablesWindow(startNo, endNo, Branch.Pospw) { Owner = Application.Current?.MainWindow };
        if (DialogChrome.Show(win) != true) return;
        // The range is inclusive, so start 1 and end 20 give 20 tables; an end below the start
        // gives zero or less and nothing changes.
        int total = win.EndNo - win.StartNo + 1;
        if (total <= 0) return;
        await _local.SyncTablesAsync(total, win.StartNo).ConfigureAwait(true);
        await ReloadFloorAsync().ConfigureAwait(true);
        ShowNotice("Tables synced");
    }

    /// <summary>
    /// Edits zones for base tables only; on OK the zones and table meta are stored and the floor is
    /// rebuilt from them.
    /// </summary>
    private void OpenEditZone()
    {
        MoreMenuOpen = false;
        if (!CanEditTables) return;
        // Split tables are left out of the editor so they cannot be reassigned.
        var vm = new EditZoneViewModel(Floor.Zones.ToList(),
            Floor.GetAllTables().Where(t => t.Split == 0).ToList());
        if (DialogChrome.Show(new EditZoneWindow(vm) { Owner = Application.Current?.MainWindow }) != true) return;
        var layout = new LayoutStoreService();
        layout.SaveZones(vm.ResultZones);
        foreach (var t in vm.Tables)
            _ = _local.UpdateTableMetaAsync(t);
        // The split tables were not edited; they stay on the floor for the next split bill.
        Floor.ReplaceSource(vm.Tables.Concat(Floor.GetAllTables().Where(t => t.Split != 0)).ToList(), vm.ResultZones);
        // Zone chips are rebuilt from Floor.Zones after ReplaceSource so they match the new zone
        // list.
        ZoneChips.Clear();
        foreach (var zone in Floor.Zones)
            ZoneChips.Add(new ZoneChipViewModel(zone));
        SyncZoneChips();
        RaisePropertyChanged(nameof(ShowZoneBar));
        // On the table tab the selection is restored, falling back to the floor's default table
        // when none is selected.
        if (IsTableTab) ApplyTableSelection(Floor.SelectedTable ?? Floor.SelectDefault(), fromUser: false);
        ShowNotice("Zones saved");
    }

    private void OpenHolidays()
    {
        MoreMenuOpen = false;
        var vm = new HolidaysViewModel(_options.HolidayDates);
        if (DialogChrome.Show(new HolidaysWindow(vm) { Owner = Application.Current?.MainWindow }) != true) return;
        // The holiday list is replaced by the dialog's result and saved with the other options.
        _options.HolidayDates = vm.Result.ToList();
        _optionService.Save(_options);
        ShowNotice("Holidays saved");
    }

    private void OpenCustomerAdd()
    {
        MoreMenuOpen = false;
        DialogChrome.Show(new CustomerAddWindow(new CustomerAddViewModel(_auth.Api, _session.AccessToken))
        {
            Owner = Application.Current?.MainWindow
        });
    }

    private void OpenManageMenu()
    {
        MoreMenuOpen = false;
        DialogChrome.Show(new ManageMenuWindow(new ManageMenuViewModel(_resource.Items, _resource.Categories,
            _auth.Api, _session.AccessToken, Branch.Sn))
        {
            Owner = Application.Current?.MainWindow
        });
        // Menus are rebuilt however the dialog closed, so edits made inside it appear.
        BuildMenus();
    }
}
