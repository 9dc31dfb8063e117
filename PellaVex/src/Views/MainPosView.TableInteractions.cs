/*
 * Routes presses and menu clicks on table slots, reservation rows and ticket cards to
 * MainPosViewModel commands, and opens or closes the full-screen order panel. In the full-screen
 * table layout a press only arms an open, and the release here opens the order if the pointer
 * stayed put. In the compact layout a single press starts _compactOpenTimer, which opens the
 * receipt unless a double click stops it. OpenFullOrder and CloseFullOrder flip _fullOrderOpen and
 * re-run ApplyReservationSplit, which turns that flag into FullOrderActive. The More buttons build
 * a styled ContextMenu on every click, and its items depend on the slot's status, split and join
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PellaVex.Helpers;
using PellaVex.ViewModels;
using EnumTableStatus = PellaVex.Models.EnumTableStatus;

namespace PellaVex.Views;

public partial class MainPosView
{
    void OnTableMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm)
        {
            return;
        }
        if (sender is not FrameworkElement { DataContext: TableSlotViewModel slot })
        {
            return;
        }
        // While the full table layout shows without an open order, presses take the full-screen
        // path instead.
        if (FullTableActive && !FullOrderActive)
        {
            OnFullTableMouseDown(vm, slot, e);
            return;
        }
        // A double click stops the pending receipt timer, so the first press of the pair does not
        // also open the receipt.
        if (e.ClickCount >= 2)
        {
            _compactOpenTimer.Stop();
            vm.DoubleClickTableCommand.Execute(slot);
            return;
        }
        vm.SelectTableCommand.Execute(slot);
        // The receipt timer runs only for occupied tables in the compact layout on the table tab.
        // It also does not run when the press landed on a button inside the slot.
        if (slot.IsEmpty || !IsCompactLayout || !vm.IsTableTab
            || IsInsideButton(e.OriginalSource as DependencyObject))
        {
            return;
        }
        // Stopping and then starting restarts the 400 ms countdown from this press.
        _compactOpenTimer.Stop();
        _compactOpenTimer.Start();
    }

    void OnTableMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The arm is taken and cleared first, so each press can open the order at most once, even
        // when a later check fails.
        var arm = _fullOpenArm;
        _fullOpenArm = null;
        if (arm is null || DataContext is not MainPosViewModel vm)
        {
            return;
        }
        if (sender is not FrameworkElement { DataContext: TableSlotViewModel slot }
            || slot.TableId != arm.TableId)
        {
            return;
        }
        if (!FullTableActive || FullOrderActive)
        {
            return;
        }
        var up = e.GetPosition(this);
        // A move past FingerScroll's drag limit on either axis counts as a scroll, not a tap.
        if (FingerScroll.IsDrag(up.X - arm.Down.X) || FingerScroll.IsDrag(up.Y - arm.Down.Y))
        {
            return;
        }
        // Selection, move and busy state are checked again because they may have changed between
        // press and release.
        if (vm.SelectedTableId != slot.TableId || vm.IsMovingTable || vm.IsOrderBusy)
        {
            return;
        }
        OpenFullOrder(slot.TableId);
        FullOrderPanel.GuardInputAfterOpen();
    }

    static bool IsInsideTableHeader(DependencyObject? source)
    {
        // Walks up the visual tree from the pressed element. The walk stops at the first
        // ContentPresenter, so a TableHeader tag above it is not matched.
        for (var cur = source; cur is not null; cur = VisualParents.Parent(cur))
        {
            if (cur is FrameworkElement { Tag: "TableHeader" })
            {
                return true;
            }
            if (cur is ContentPresenter)
            {
                return false;
            }
        }
        return false;
    }

    void OpenFullOrderFromClick()
    {
        var vm = FullHost;
        // The pending id is consumed before any check, so a later tick cannot reuse it.
        var id = _pendingFullOrderTableId;
        _pendingFullOrderTableId = 0;
        if (vm is null || !FullTableActive || FullOrderActive || id <= 0)
        {
            return;
        }
        if (vm.SelectedTableId != id || vm.IsMovingTable || vm.IsOrderBusy)
        {
            return;
        }
        OpenFullOrder(id);
    }

    void OpenFullOrder(int tableId)
    {
        _pendingFullOrderTableId = 0;
        // ApplyReservationSplit turns this flag into FullOrderActive. If no table is selected, it
        // resets the flag to false.
        _fullOrderOpen = true;
        AppLog.Info($"[LAYOUT] full order open table={tableId}");
        ApplyReservationSplit();
    }

    internal void OpenFullOrderForSelected()
    {
        var vm = FullHost;
        // Opens only when a table is selected and the full table layout is active.
        if (vm is not { SelectedTableId: > 0 } || !FullTableActive)
        {
            return;
        }
        OpenFullOrder(vm.SelectedTableId);
    }

    void CloseFullOrder(string reason)
    {
        // The timer and pending id are cleared even when the order is already closed, so a queued
        // click cannot open it afterward.
        _fullOrderTimer.Stop();
        _pendingFullOrderTableId = 0;
        // Returning here avoids a second CloseDetails call and log entry when nothing is open.
        if (!_fullOrderOpen)
        {
            return;
        }
        _fullOrderOpen = false;
        FullOrderPanel.CloseDetails();
        AppLog.Info($"[LAYOUT] full order close reason={reason}");
        ApplyReservationSplit();
    }

    void OnFullOrderManagement(object? sender, EventArgs e)
    {
        if (DataContext is MainPosViewModel vm)
        {
            // Closing the More menu keeps at most one of the two menus open.
            vm.MoreMenuOpen = false;
        }
        ManagementMenuOpen = !ManagementMenuOpen;
    }

    void OnFullOrderMore(object? sender, EventArgs e)
    {
        ManagementMenuOpen = false;
    }

    void OnFullOrderBack(object? sender, EventArgs e)
    {
        var vm = FullHost;
        if (vm is null || DataContext is not MainPosViewModel main)
        {
            return;
        }
        // Busy state is checked before ConfirmCloseDetails, so no prompt shows while an order
        // operation runs.
        if (vm.IsOrderBusy)
        {
            return;
        }
        if (!FullOrderPanel.ConfirmCloseDetails())
        {
            return;
        }
        // Leave picks the outcome from the busy, unconfirmed-line and unsent-change flags. Any
        // result not listed here falls through and closes the order.
        switch (FullScreenOrderUx.Leave(
            vm.IsOrderBusy,
            vm.HasUnconfirmedLines,
            vm.HasUnsentOrderChanges))
        {
            case FullOrderLeave.Busy:
                return;
            case FullOrderLeave.MustSend:
                main.ShowViewNotice("Changes not sent yet. Press UPDATE first.");
                return;
            case FullOrderLeave.AskDiscard:
                if (!ConfirmDialog.Ask(
                        "Some items have not been ordered yet.\nDiscard them and go back to tables?",
                        "NOT ORDERED",
                        "DISCARD",
                        "STAY",
                        null))
                {
                    return;
                }
                // Busy state is read again after the dialog returns, so no discard is issued if an
                // order operation is running by then.
                if (vm.IsOrderBusy)
                {
                    return;
                }
                main.DiscardUnconfirmedCommand.Execute(null);
                AppLog.Info("[LAYOUT] full order back: unsent lines discarded by user");
                break;
        }
        CloseFullOrder("tables-button");
    }

    static bool IsInsideButton(DependencyObject? source)
    {
        // Unlike IsInsideTableHeader, this walk does not stop at a ContentPresenter; any Button
        // ancestor counts.
        for (var cur = source; cur is not null; cur = VisualParents.Parent(cur))
        {
            if (cur is Button)
            {
                return true;
            }
        }
        return false;
    }

    void OnTablePaxClick(object sender, RoutedEventArgs e)
    {
        // Empty tables have no party to size.
        if (DataContext is not MainPosViewModel vm || sender is not Button b || b.DataContext is not TableSlotViewModel slot || slot.IsEmpty)
        {
            return;
        }
        // Selecting first makes the command act on the slot whose button was pressed.
        vm.SelectTableCommand.Execute(slot);
        vm.SetPartySizeCommand.Execute(slot);
    }

    void OnTableMoreClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm || sender is not Button b || b.DataContext is not TableSlotViewModel slot || slot.IsEmpty)
        {
            return;
        }
        vm.SelectTableCommand.Execute(slot);
        var menu = CreatePosMenu();
        AddItem(menu, UiText.Tr("COMMON.table-info"), () => vm.TableInfoCommand.Execute(slot));
        // Statuses are EnumTableStatus values. A GroupId of 0 or equal to TableId marks an
        // ungrouped or lead table. Any other GroupId marks a joined member table, which gets only
        // Release join.
        if (slot.ShowPax && vm.Floor.IsCustomMode)
        {
            AddItem(menu, "Party size", () => vm.SetPartySizeCommand.Execute(slot));
        }
        // Only an unsplit table in Ordered or Cooked status can be moved.
        if (!slot.IsSplit && (slot.Status == EnumTableStatus.Ordered || slot.Status == EnumTableStatus.Cooked))
        {
            AddItem(menu, UiText.Tr("COMMON.move"), () => vm.StartMoveTableCommand.Execute(slot));
        }
        if (!slot.IsSplit && slot.Status == EnumTableStatus.Ordered
            && (slot.GroupId == 0 || slot.GroupId == slot.TableId))
        {
            AddItem(menu, UiText.Tr("COMMON.change-to-takeout"), () => vm.ChangeToTakeoutCommand.Execute(slot));
        }
        if (!slot.IsSplit && vm.UseOutstanding && (slot.Status == EnumTableStatus.Ordered || slot.Status == EnumTableStatus.Cooked)
            && (slot.GroupId == 0 || slot.GroupId == slot.TableId))
        {
            AddItem(menu, UiText.Tr("COMMON.move-to-outstanding"), () => vm.MoveToOutstandingCommand.Execute(slot));
        }
        if (slot.Status == EnumTableStatus.None
            && (slot.GroupId == 0 || slot.GroupId == slot.TableId))
        {
            AddItem(menu, UiText.Tr("COMMON.reservation-do"), () => vm.ReserveTableCommand.Execute(slot));
        }
        if (slot.Status == EnumTableStatus.Booking)
        {
            AddItem(menu, UiText.Tr("COMMON.cancel-reservation"), () => vm.CancelReservationCommand.Execute(slot), danger: true);
        }
        if (slot.Status == EnumTableStatus.None
            && (slot.GroupId == 0 || slot.GroupId == slot.TableId))
        {
            AddItem(menu, UiText.Tr("COMMON.rename"), () => vm.RenameTableCommand.Execute(slot));
        }
        AddItem(menu, UiText.Tr("COMMON.text-color"), () => vm.ChangeTableTextColorCommand.Execute(slot));
        // Split bills is offered only to an ungrouped ordered table. A lead table, whose GroupId
        // equals its TableId, gets join and separate but not split.
        if (!slot.IsSplit && slot.Status == EnumTableStatus.Ordered && slot.GroupId == 0)
        {
            AddItem(menu, UiText.Tr("COMMON.join-table"), () => vm.JoinTablesCommand.Execute(slot));
            AddItem(menu, UiText.Tr("COMMON.separate-tables"), () => vm.SeparateTablesCommand.Execute(slot));
            AddItem(menu, UiText.Tr("COMMON.split-bills"), () => vm.SplitBillCommand.Execute(slot));
        }
        else if (!slot.IsSplit && slot.Status == EnumTableStatus.Ordered && slot.GroupId == slot.TableId)
        {
            AddItem(menu, UiText.Tr("COMMON.join-table"), () => vm.JoinTablesCommand.Execute(slot));
            AddItem(menu, UiText.Tr("COMMON.separate-tables"), () => vm.SeparateTablesCommand.Execute(slot));
        }
        // Undo split needs a positive OrderId as well as the split flag.
        if (slot.IsSplit && slot.OrderId > 0)
        {
            AddItem(menu, UiText.Tr("COMMON.undo-split"), () => vm.UndoSplitCommand.Execute(slot), danger: true);
        }
        if (slot.GroupId > 0 && slot.GroupId != slot.TableId)
        {
            AddItem(menu, UiText.Tr("COMMON.release-join"), () => vm.ReleaseJoinCommand.Execute(slot), danger: true);
        }
        if (slot.Status == EnumTableStatus.Ordered)
        {
            AddItem(menu,
                UiText.Tr("COMMON.reprint-order"),
                () => vm.ReprintTableOrderCommand.Execute(slot));
        }
        if (vm.UseQrPrint && !slot.IsSplit)
        {
            AddItem(menu, "QR Print", () => vm.PrintTableQr(slot));
        }
        // The placement target anchors the menu at the pressed button, and Handled stops the click
        // from reaching the slot beneath.
        menu.PlacementTarget = b;
        menu.IsOpen = true;
        e.Handled = true;
    }

    void OnReservationDayMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainPosViewModel vm
            && sender is FrameworkElement { DataContext: ReservationDayViewModel day })
        {
            vm.SelectReservationDayCommand.Execute(day);
        }
    }

    void OnReservationRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainPosViewModel vm
            && sender is FrameworkElement { DataContext: ReservationListRowViewModel row })
        {
            vm.SelectReservationRowCommand.Execute(row);
        }
    }

    void OnDeliveryCheckPreview(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm
            || sender is not FrameworkElement { DataContext: TicketCardViewModel card })
        {
            return;
        }

        // Handling the preview first means the press does not go on to the paired bubbling
        // mouse-down.
        e.Handled = true;
        vm.SelectTicketCommand.Execute(card);
        // The ticket is selected even when its delivery state cannot be toggled.
        if (card.CanToggleDelivery)
        {
            vm.ToggleDeliveryCommand.Execute(card);
        }
    }

    void OnTicketMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm
            || sender is not FrameworkElement { DataContext: TicketCardViewModel card })
        {
            return;
        }
        // A double click opens payment only for takeout cards, and not when it lands in a button
        // or text box inside the card. The first click of the pair has already selected the
        // ticket.
        if (e.ClickCount >= 2
            && card.Kind == "takeout"
            && !IsInsideButton(e.OriginalSource as DependencyObject)
            && !IsInsideTextBox(e.OriginalSource as DependencyObject))
        {
            vm.OpenTakeoutPayment(card);
            return;
        }
        vm.SelectTicketCommand.Execute(card);
    }

    static bool IsInsideTextBox(DependencyObject? source)
    {
        for (var cur = source; cur is not null; cur = VisualParents.Parent(cur))
        {
            if (cur is TextBox)
            {
                return true;
            }
        }
        return false;
    }

    void OnTakeoutFieldLostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm
            || sender is not FrameworkElement { DataContext: TicketCardViewModel card }
            || card.Kind != "takeout")
        {
            return;
        }
        // Each field that loses focus on a takeout card triggers a save of that card's fields. The
        // returned task is not awaited here.
        vm.PersistTakeoutFieldsAsync(card);
    }

    void OnTicketMoreClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm || sender is not Button b || b.DataContext is not TicketCardViewModel card)
        {
            return;
        }
        vm.SelectTicketCommand.Execute(card);
        var menu = CreatePosMenu();
        if (card.Kind == "takeout")
        {
            // Looks up the takeout order by the card's id. If none matches, the menu opens with no
            // items.
            var co = vm.Takeouts.FirstOrDefault(x => x.Id == card.Id);
            if (co is not null)
            {
                AddItem(menu,
                    UiText.Tr("COMMON.reprint-order"),
                    () => vm.ReprintTakeoutCommand.Execute(co));
                AddItem(menu, UiText.Tr("COMMON.cancel"), () => vm.CancelTakeoutCommand.Execute(co), danger: true);
                // Completion is offered only once the takeout is Paid.
                if (co.Takeout.Status == EnumTableStatus.Paid)
                {
                    AddItem(menu, UiText.Tr("COMMON.done-completed"),
                        () => vm.CompleteTakeoutCommand.Execute(co));
                }
            }
        }
        else
        {
            // Cancel acts on the selected ticket, which the SelectTicketCommand call above has
            // just set.
            AddItem(menu, UiText.Tr("COMMON.cancel"), () => vm.CancelSelectedTicketAsync(), danger: true);
        }
        menu.PlacementTarget = b;
        menu.IsOpen = true;
        e.Handled = true;
    }

    void OnDismissMore(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainPosViewModel vm)
        {
            vm.MoreMenuOpen = false;
        }
    }

    void OnToggleManagement(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainPosViewModel vm)
        {
            vm.MoreMenuOpen = false;
        }
        // Toggling management closes More first, and Handled stops the click from routing further.
        ManagementMenuOpen = !ManagementMenuOpen;
        e.Handled = true;
    }

    void OnMoreClicked(object sender, RoutedEventArgs e)
    {
        ManagementMenuOpen = false;
    }

    void OnDismissManagement(object sender, MouseButtonEventArgs e)
    {
        ManagementMenuOpen = false;
    }

    void OnCloseManagement(object sender, RoutedEventArgs e)
    {
        ManagementMenuOpen = false;
    }

    static ContextMenu CreatePosMenu()
    {
        var menu = new ContextMenu();
        // Styles come from application resources when present; a missing key leaves the default
        // WPF look.
        if (Application.Current?.TryFindResource("Menu.Popup") is Style popup)
        {
            menu.Style = popup;
        }
        if (Application.Current?.TryFindResource("Menu.Item") is Style item)
        {
            menu.ItemContainerStyle = item;
        }
        return menu;
    }

    static void AddItem(ContextMenu menu, string header, Action action, bool danger = false)
    {
        // Danger items use the Menu.Danger style and all others use Menu.Item. The action runs on
        // Click.
        var key = danger ? "Menu.Danger" : "Menu.Item";
        var item = new MenuItem { Header = header };
        if (Application.Current?.TryFindResource(key) is Style style)
        {
            item.Style = style;
        }
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }
}
