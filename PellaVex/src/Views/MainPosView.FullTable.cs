/*
 * Decides whether the full-screen table layout applies and sets the grid for it. It also handles a
 * press on a table in that layout: the press selects the table and arms an open, which
 * OnTableMouseUp completes on release. ApplyFullScreenSplit reads _fullOrderOpen to decide whether
 * the order panel shows. When the layout no longer applies, it resets the full-screen state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class MainPosView
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    IFullScreenOrderHost? FullHost => DataContext as IFullScreenOrderHost;

    static int SystemDoubleClickMs()
    {
        // A value outside 1 to 5000 ms, or a failed call, falls back to 500 ms.
        try { var t = (int)GetDoubleClickTime(); return t > 0 && t <= 5000 ? t : 500; }
        catch { return 500; }
    }

    bool ApplyFullScreenSplit(double hostWidth)
    {
        var vm = FullHost;
        var full = vm is not null
            && PosLayout.UseFullScreenLayout(hostWidth, vm.PosScreenLayout)
            && vm.IsTableTab
            && !vm.IsReservationTab;
        // With no table selected the order cannot stay open, even in the full layout.
        if (!full || vm!.SelectedTableId <= 0)
        {
            _fullOrderOpen = false;
        }
        if (!full)
        {
            _fullOrderTimer.Stop();
            _pendingFullOrderTableId = 0;
            if (FullOrderActive)
            {
                FullOrderPanel.CloseDetails();
            }
            FullOrderActive = false;
            FullTableActive = false;
            return false;
        }

        _compactOpenTimer.Stop();
        _dockSlideArmed = false;
        CompactChromeOpen = false;
        // Details are closed before FullOrderActive drops, so the panel does not keep an open
        // detail view.
        if (!_fullOrderOpen && FullOrderActive)
        {
            FullOrderPanel.CloseDetails();
        }
        FullTableActive = true;
        FullOrderActive = _fullOrderOpen;

        TableColumn.Width = new GridLength(1, GridUnitType.Star);
        MenuColumn.MinWidth = 0;
        MenuColumn.Width = new GridLength(0);
        RestoreCartLayer();
        CompactDockCollapsed = true;
        RestoreDockColumn();
        return true;
    }

    void OnFullTableMouseDown(MainPosViewModel vm, TableSlotViewModel slot, MouseButtonEventArgs e)
    {
        _fullOpenArm = null;
        if (e.ClickCount >= 2)
        {
            _fullOrderTimer.Stop();
            vm.DoubleClickTableCommand.Execute(slot);
            return;
        }

        // Moving state is read before SelectTableCommand runs, so the check sees the state at the
        // moment of the press.
        var wasMoving = vm.IsMovingTable;
        vm.SelectTableCommand.Execute(slot);
        _pendingFullOrderTableId = 0;
        var src = e.OriginalSource as DependencyObject;
        var onActionButton = IsInsideButton(src);
        var inHeader = IsInsideTableHeader(src);
        if (!FullScreenOrderUx.ShouldOpenOrder(slot.IsEmpty, wasMoving, onActionButton) || inHeader)
        {
            return;
        }
        // The press position is kept in view coordinates so the release can tell a tap from a
        // drag.
        _fullOpenArm = new FullOpenArm(slot.TableId, e.GetPosition(this));
    }

    sealed record FullOpenArm(int TableId, System.Windows.Point Down);
}
