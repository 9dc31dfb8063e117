/*
 * Keeps the POS screen's grid in step with the window size and view-model state. Window resizes
 * and the listed view-model property changes call ApplyReservationSplit. That method either takes
 * the full-screen table layout or, from the CompactTableChrome that PosLayout returns, docks
 * RightDock in its column or floats it over the hall, moving the order cart layer to match.
 * ApplyMenuLayout then recomputes the column counts and card sizes published as dependency
 * properties. Timers created in the constructor defer the compact-receipt and full-order opens.
 * The Loaded, Unloaded and DataContextChanged handlers attach and detach the window and view-model
 * subscriptions.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class MainPosView : UserControl
{
    public MainPosView()
    {
        InitializeComponent();
        _compactOpenTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Stopping in the tick makes each timer fire once per Start.
        _compactOpenTimer.Tick += (_, _) => { _compactOpenTimer.Stop(); OpenCompactReceipt(); };
        _fullOrderTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(400, SystemDoubleClickMs() + 50)),
        };
        _fullOrderTimer.Tick += (_, _) => { _fullOrderTimer.Stop(); OpenFullOrderFromClick(); };
        // Window.GetWindow finds the host only once the view sits in a window's tree, so the size
        // hook is made on Loaded.
        Loaded += (_, _) => { HookReservationSplit(); ApplyMenuLayout(); AttachWindowSize(); };
        // Unloaded drops the window and order-completed subscriptions, and the next Loaded makes
        // them again.
        Unloaded += (_, _) =>
        {
            _compactOpenTimer.Stop();
            _fullOrderTimer.Stop();
            DetachWindowSize();
            UnhookCompactOrderCompleted();
        };
        DataContextChanged += (_, _) => HookReservationSplit();
    }

    void AttachWindowSize()
    {
        var window = Window.GetWindow(this);
        // With the same window or no window, only the size is reported, so a repeated Loaded does
        // not subscribe twice.
        if (window is null || window == _hostWindow)
        {
            ReportWindowSize(window);
            return;
        }
        // Moving to a different window unsubscribes from the old one first.
        DetachWindowSize();
        _hostWindow = window;
        window.SizeChanged += OnHostWindowSizeChanged;
        ReportWindowSize(window);
    }

    void DetachWindowSize()
    {
        if (_hostWindow is null)
        {
            return;
        }
        _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
        _hostWindow = null;
    }

    void OnHostWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Window window)
        {
            ApplyReservationSplit();
            ApplyMenuLayout();
            ReportWindowSize(window);
        }
    }

    void ReportWindowSize(Window? window)
    {
        if (window is not null && DataContext is MainPosViewModel vm)
        {
            vm.UpdateWindowSize(window.ActualWidth, window.ActualHeight);
        }
    }

    void HookReservationSplit()
    {
        // The old source is unsubscribed before the new DataContext is taken, so a replaced view
        // model no longer drives the layout.
        if (_splitSource is not null)
        {
            _splitSource.PropertyChanged -= OnSplitPropertyChanged;
        }
        _splitSource = DataContext as INotifyPropertyChanged;
        if (_splitSource is not null)
        {
            _splitSource.PropertyChanged += OnSplitPropertyChanged;
        }
        UnhookCompactOrderCompleted();
        _orderVm = DataContext as MainPosViewModel;
        if (_orderVm is not null)
        {
            _orderVm.CompactOrderCompleted += OnCompactOrderCompleted;
        }
        ApplyReservationSplit();
    }

    void UnhookCompactOrderCompleted()
    {
        if (_orderVm is not null)
        {
            _orderVm.CompactOrderCompleted -= OnCompactOrderCompleted;
        }
    }

    void OnCompactOrderCompleted()
    {
        // Collapses only when the compact dock is actually open on the table tab.
        if (!IsCompactLayout || _orderVm is null || !_orderVm.IsTableTab || !CompactChromeOpen)
        {
            return;
        }
        CollapseCompactDock();
    }

    void OnSplitPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A ReceiptTitle change serves as the selection signal. If the full order is showing and
        // no table is selected any more, the order closes.
        if (e.PropertyName == "ReceiptTitle")
        {
            if (FullOrderActive && FullHost is { } host && host.SelectedTableId <= 0)
            {
                CloseFullOrder("selection-cleared");
            }
            return;
        }
        // Only these properties affect the layout; all others are ignored.
        if (e.PropertyName is
            "IsReservationTab" or
            "IsAddMenuSegment" or
            "PosScreenLayout" or
            "ShowMenuChannel" or
            "SelectedTab" or
            "IsTableTab" or
            "ShowMenuPanel" or
            "ShowCategoryPanel")
        {
            ApplyReservationSplit();
            ApplyMenuLayout();
        }
    }

    void ApplyReservationSplit()
    {
        // A nested call made while a pass runs returns at once instead of recursing.
        if (_applyingSplit)
        {
            return;
        }
        _applyingSplit = true;
        try
        {
        var hostWidth = HostWidth();
        // The full-screen path returns inside the try. The finally block still clears the guard,
        // but the trailing ApplyMenuLayout call is skipped.
        if (ApplyFullScreenSplit(hostWidth))
        {
            if (MainSplit.IsLoaded)
            {
                MainSplit.UpdateLayout();
            }
            return;
        }
        // Growing the window out of the compact range closes the compact chrome.
        if (CompactChromeOpen && !PosLayout.IsCompactWindow(hostWidth))
        {
            CompactChromeOpen = false;
        }
        var chrome = CurrentChrome(hostWidth);
        var compactDockCollapsed = DataContext is MainPosViewModel cv
            && PosLayout.IsCompactWindow(hostWidth)
            && cv.IsTableTab
            && !cv.IsReservationTab;
        // Example: on the table tab of a compact window, the property is true while the chrome is
        // closed and false once it opens. The local compactDockCollapsed stays true either way and
        // still steers the dock branch below.
        CompactDockCollapsed = compactDockCollapsed && !CompactChromeOpen;

        TableColumn.Width = new GridLength(1, GridUnitType.Star);
        // The dock keeps its own grid column, sized to the chrome's overlay width.
        if (!chrome.HideDockColumn)
        {
            RestoreDockColumn();
            RestoreCartLayer();
            SeatCartClearOfCategory();
            MenuColumn.Width = new GridLength(chrome.OverlayWidth);
            MenuColumn.MinWidth = chrome.OverlayWidth;
        }
        else
        {
            MenuColumn.MinWidth = 0;
            MenuColumn.Width = new GridLength(0);
            // The dock goes back to its column, now 0 wide, outside the compact table case. The
            // same happens when the chrome is neither a workspace nor has an overlay width.
            if (!compactDockCollapsed || (!chrome.Workspace && chrome.OverlayWidth <= 0))
            {
                RestoreDockColumn();
                RestoreCartLayer();
                SeatCartClearOfCategory();
            }
            else
            {
                // The cast succeeds because compactDockCollapsed is true only when DataContext is
                // a MainPosViewModel.
                PlaceCompactDock(chrome, (MainPosViewModel)DataContext);
            }
        }
        if (MainSplit.IsLoaded)
        {
            MainSplit.UpdateLayout();
        }
        }
        finally
        {
            // The flag is cleared in finally, so an exception cannot leave later calls blocked.
            _applyingSplit = false;
        }
        ApplyMenuLayout();
    }

    CompactTableChrome CurrentChrome(double hostWidth)
    {
        // Without a MainPosViewModel, every flag is passed as false.
        var vm = DataContext as MainPosViewModel;
        return PosLayout.TableChrome(
            hostWidth,
            vm?.IsTableTab ?? false,
            vm?.IsReservationTab ?? false,
            CompactChromeOpen,
            vm?.IsAddMenuSegment ?? false,
            vm?.ShowMenuPanel ?? false);
    }

    void PlaceCompactDock(CompactTableChrome chrome, MainPosViewModel vm)
    {
        // The dock spans both columns at z-index 12 with a shadow, floating over the table hall.
        Grid.SetColumn(RightDock, 0);
        Grid.SetColumnSpan(RightDock, 2);
        Panel.SetZIndex(RightDock, 12);
        RightDock.Effect = new DropShadowEffect
        {
            BlurRadius = 16,
            ShadowDepth = 0,
            Opacity = 0.16,
            Color = Colors.Black,
        };

        // Uses the measured split width when it is available, and the window width otherwise.
        var hostWidth = MainSplit.ActualWidth > 1 ? MainSplit.ActualWidth : HostWidth();
        if (chrome.Workspace)
        {
            var workW = chrome.OverlayWidth > 0
                ? chrome.OverlayWidth
                : PosLayout.WideDrawerWidth(hostWidth);
            // With the menu panel shown, the cart gets a 290-unit strip at the dock's left edge,
            // and MenuHost and ChannelPills get the same left margin. Example: a host of 1600 and
            // a dock of 900 put the dock at x=700 to 1600 and the cart at 700 to 990.
            var gridW = vm.ShowMenuPanel ? 290 : 0;
            RightDock.HorizontalAlignment = HorizontalAlignment.Right;
            RightDock.VerticalAlignment = VerticalAlignment.Stretch;
            RightDock.Width = workW;
            RightDock.ClearValue(HeightProperty);
            RightDock.ClearValue(MarginProperty);
            if (gridW > 0)
            {
                PlaceCart(Math.Max(0, hostWidth - workW), gridW);
                MenuHost.Margin = new Thickness(gridW, 0, 0, 0);
                ChannelPills.Margin = new Thickness(gridW, 0, 0, 12);
            }
            else
            {
                RestoreCartLayer();
                MenuHost.ClearValue(MarginProperty);
                ChannelPills.Margin = new Thickness(-48, 0, 0, 12);
            }
            // The slide plays only on entering the workspace placement, not on every relayout
            // within it.
            if (!_wasWorkspace)
            {
                SlideDockIn(workW);
            }
            _wasWorkspace = true;
            return;
        }

        _wasWorkspace = false;
        MenuHost.ClearValue(MarginProperty);
        RightDock.HorizontalAlignment = HorizontalAlignment.Right;
        RightDock.VerticalAlignment = VerticalAlignment.Stretch;
        RightDock.Width = chrome.OverlayWidth;
        RightDock.ClearValue(HeightProperty);
        RightDock.ClearValue(MarginProperty);
        if (vm.ShowMenuPanel)
        {
            // The cart's right margin equals the dock width, so the cart ends where the dock
            // begins.
            SeatCartBesideDock(chrome.OverlayWidth);
        }
        else
        {
            RestoreCartLayer();
        }
        ChannelPills.Margin = new Thickness(-48, 0, 0, 12);
        // The arm is consumed here, so only the first placement after opening animates.
        if (_dockSlideArmed)
        {
            _dockSlideArmed = false;
            SlideDockIn(chrome.OverlayWidth);
        }
    }

    void FitMenuBoard(int columns)
    {
        if (MenuBoard is null)
        {
            return;
        }
        // Zero or negative columns return the board to its XAML width and alignment.
        if (columns < 1)
        {
            MenuBoard.ClearValue(WidthProperty);
            MenuBoard.ClearValue(HorizontalAlignmentProperty);
            return;
        }
        MenuBoard.HorizontalAlignment = HorizontalAlignment.Left;
        // The width is fixed at columns times WideMenuCardSlot, left aligned.
        MenuBoard.Width = columns * PosLayout.WideMenuCardSlot;
    }

    void SeatCartClearOfCategory()
    {
        if (DataContext is MainPosViewModel vm
            && vm.ShowCategoryPanel
            && vm.ShowMenuPanel)
        {
            // Leaves a 216-unit right margin on the cart card while both the category and menu
            // panels are shown.
            OrderCartCard.Margin = new Thickness(12, 8, 216, 12);
            return;
        }
        OrderCartCard.ClearValue(MarginProperty);
    }

    void SeatCartBesideDock(double dockWidth)
    {
        RestoreCartLayer();
        // A negative width is clamped to a zero margin.
        OrderCartLayer.Margin = new Thickness(0, 0, Math.Max(0, dockWidth), 0);
    }

    void PlaceCart(double left, double width)
    {
        Grid.SetColumn(OrderCartLayer, 0);
        Grid.SetColumnSpan(OrderCartLayer, 2);
        // Z-index 20 puts the cart above the floating dock at 12. The scrim is hidden and the card
        // is locked to the given width.
        Panel.SetZIndex(OrderCartLayer, 20);
        OrderCartLayer.HorizontalAlignment = HorizontalAlignment.Left;
        OrderCartLayer.VerticalAlignment = VerticalAlignment.Stretch;
        OrderCartLayer.Width = width;
        OrderCartLayer.ClearValue(HeightProperty);
        OrderCartLayer.Margin = new Thickness(left, 0, 0, 0);
        OrderCartScrim.Visibility = Visibility.Collapsed;
        OrderCartCard.Width = width;
        OrderCartCard.MinWidth = width;
        OrderCartCard.MaxWidth = width;
        OrderCartCard.Margin = new Thickness(0);
        OrderCartCard.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    void RestoreCartLayer()
    {
        // Undoes every local value that PlaceCart and SeatCartBesideDock set, returning the cart
        // to column 0 at z-index 8.
        Grid.SetColumn(OrderCartLayer, 0);
        Grid.SetColumnSpan(OrderCartLayer, 1);
        Panel.SetZIndex(OrderCartLayer, 8);
        OrderCartLayer.ClearValue(WidthProperty);
        OrderCartLayer.ClearValue(HeightProperty);
        OrderCartLayer.ClearValue(MarginProperty);
        OrderCartLayer.ClearValue(HorizontalAlignmentProperty);
        OrderCartLayer.ClearValue(VerticalAlignmentProperty);
        OrderCartScrim.ClearValue(VisibilityProperty);
        OrderCartCard.ClearValue(WidthProperty);
        OrderCartCard.ClearValue(MinWidthProperty);
        OrderCartCard.ClearValue(MaxWidthProperty);
        OrderCartCard.ClearValue(MarginProperty);
        OrderCartCard.ClearValue(HorizontalAlignmentProperty);
    }

    void RestoreDockColumn()
    {
        // Any slide is stopped first, so the transform does not keep moving the dock after it
        // returns to its column.
        ClearDockMotion();
        Grid.SetColumn(RightDock, 1);
        Grid.SetColumnSpan(RightDock, 1);
        Panel.SetZIndex(RightDock, 0);
        RightDock.ClearValue(WidthProperty);
        RightDock.ClearValue(HeightProperty);
        RightDock.ClearValue(MarginProperty);
        RightDock.ClearValue(HorizontalAlignmentProperty);
        RightDock.ClearValue(VerticalAlignmentProperty);
        RightDock.ClearValue(EffectProperty);
        MenuHost.ClearValue(MarginProperty);
        ChannelPills.Margin = new Thickness(-48, 0, 0, 12);
        // Clearing _wasWorkspace lets the next workspace entry slide again.
        _wasWorkspace = false;
        FitMenuBoard(0);
    }

    void SlideDockIn(double distance)
    {
        // The dock starts offset to the right by distance and animates back to 0 over 180 ms with
        // ease-out.
        var slide = new TranslateTransform(distance, 0);
        RightDock.RenderTransform = slide;
        slide.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(distance, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            });
    }

    void ClearDockMotion()
    {
        if (RightDock.RenderTransform is TranslateTransform t)
        {
            // Passing null removes the animation, so X no longer holds its animated value.
            t.BeginAnimation(
                TranslateTransform.XProperty,
                (AnimationTimeline?)null);
        }
        RightDock.RenderTransform = Transform.Identity;
    }

    void OpenCompactReceipt()
    {
        if (DataContext is not MainPosViewModel vm
            || !IsCompactLayout
            || !vm.IsTableTab)
        {
            return;
        }
        // While the add-menu segment is showing, ReceiptOrMenu is set to 0 before the dock opens.
        if (vm.IsAddMenuSegment)
        {
            vm.ReceiptOrMenu = 0;
        }

        // The slide is armed only when the chrome was closed, so repeated presses while it is open
        // do not replay it.
        _dockSlideArmed = !CompactChromeOpen;
        CompactChromeOpen = true;
        ApplyReservationSplit();
        ApplyMenuLayout();
    }

    void OnPayTilesPreviewDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Panel panel || panel.DataContext is not MainPosViewModel vm)
        {
            return;
        }
        // Disabled buttons receive no mouse input, so this preview handler hit-tests each Button
        // by position and reports a disabled one under the pointer. The first tile containing the
        // point ends the search.
        foreach (var child in panel.Children.OfType<Button>())
        {
            var p = e.GetPosition(child);
            if (p.X >= 0 && p.Y >= 0 && p.X <= child.ActualWidth && p.Y <= child.ActualHeight)
            {
                if (!child.IsEnabled)
                {
                    vm.ReportPayTapDisabled(child.Command);
                }
                return;
            }
        }
    }

    void OnCompactDockClose(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm || !CompactChromeOpen)
        {
            return;
        }
        // Passing hitButton false treats the close button like a plain press.
        if (!CompactDockUx.ShouldCollapse(CartPending(vm), hitButton: false))
        {
            return;
        }
        CollapseCompactDock();
    }

    void OnCartScrimMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainPosViewModel vm)
        {
            return;
        }
        // The scrim press is always consumed. HideMenuPanelCommand runs only when ShowMenuPanel is
        // false and there are no unconfirmed lines.
        if (vm.ShowMenuPanel)
        {
            e.Handled = true;
            return;
        }
        if (vm.HasUnconfirmedLines)
        {
            e.Handled = true;
            return;
        }
        vm.HideMenuPanelCommand.Execute(null);
        e.Handled = true;
    }

    void OnTableHallPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!CompactChromeOpen || !IsCompactLayout
            || DataContext is not MainPosViewModel vm || !vm.IsTableTab)
        {
            return;
        }
        var source = e.OriginalSource as DependencyObject;
        // Presses on occupied table slots are left to the table handlers.
        if (IsInsideTableSlot(source))
        {
            return;
        }
        // Buttons and scroll bars in the hall pass true as the second argument of ShouldCollapse.
        var addMenu = IsInsideButton(source) || IsInsideScrollBar(source);
        if (!CompactDockUx.ShouldCollapse(CartPending(vm), addMenu))
        {
            return;
        }
        CollapseCompactDock();
    }

    static bool IsInsideTableSlot(DependencyObject? source)
    {
        for (var cur = source; cur is not null; cur = VisualParents.Parent(cur))
        {
            // The walk stops at a ContentPresenter. An empty slot returns false, so a press on an
            // empty table may collapse the dock.
            if (cur is ContentPresenter)
            {
                return false;
            }
            if (cur is Border { DataContext: TableSlotViewModel slot })
            {
                return !slot.IsEmpty;
            }
        }
        return false;
    }

    static bool CartPending(MainPosViewModel vm)
    {
        return vm.ShowMenuPanel || vm.HasUnconfirmedLines;
    }

    void CollapseCompactDock()
    {
        // Stopping the timer keeps a pending receipt open from reopening the dock right after the
        // collapse.
        _compactOpenTimer.Stop();
        CompactChromeOpen = false;
        ApplyReservationSplit();
        ApplyMenuLayout();
    }

    static bool IsInsideScrollBar(DependencyObject? source)
    {
        for (var cur = source; cur is not null; cur = VisualParents.Parent(cur))
        {
            if (cur is ScrollBar)
            {
                return true;
            }
        }
        return false;
    }

    void OnMainSplitSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyMenuLayout();
    }

    double HostWidth()
    {
        // Falls back to looking up the window, and to 0 when the view is not in one.
        if (_hostWindow is { ActualWidth: > 0 })
        {
            return _hostWindow.ActualWidth;
        }
        return Window.GetWindow(this)?.ActualWidth ?? 0;
    }

    void ApplyMenuLayout()
    {
        var hostWidth = HostWidth();
        IsCompactLayout = PosLayout.IsCompactWindow(hostWidth);
        // The dock counts as compact only while the compact chrome is closed.
        DockIsCompact = IsCompactLayout && !CompactChromeOpen;
        var chrome = CurrentChrome(hostWidth);
        MenuColumns = chrome.MenuColumns;
        if (MenuBoard is not null)
        {
            FitMenuBoard(chrome.Workspace ? chrome.MenuColumns : 0);
        }
        TableAmountFontSize = PosLayout.TableAmountFontSize(hostWidth);
        TableAmount113FontSize = PosLayout.TableAmount113FontSize(hostWidth);

        // Table sizes are derived only after the table column has been measured.
        if (TableColumn is { ActualWidth: > 0 })
        {
            // 20 units are kept out of the column width, so a column of 1020 gives a hall of 1000.
            var hallWidth = Math.Max(0, TableColumn.ActualWidth - 20);
            TicketColumns = PosLayout.TicketColumns(hallWidth);
            TicketCardWidth = PosLayout.TicketCardWidth(hallWidth, TicketColumns);
            var slotColumns = PosLayout.TableSequenceColumns(hallWidth);
            TableCardWidth = PosLayout.TableSequenceCardWidth(hallWidth, slotColumns);
            TableCardHeight = PosLayout.TableSequenceCardHeight(TableCardWidth);
            CustomTableInnerWidth = hallWidth;
            CustomTableHeight = TableScroller?.ActualHeight ?? 0;
            // Windows up to FullScreenMaxWidth use FitNarrowTable. A host width of 0, meaning no
            // window, takes the other branch.
            if (hostWidth is > 0 and <= PosLayout.FullScreenMaxWidth)
            {
                var narrow = PosLayout.FitNarrowTable(hallWidth);
                TableCompactHeight = narrow.H;
                TableCompactStride = narrow.Stride;
                TableCompactCardWidth = narrow.CardWidth;
            }
            else
            {
                TableCompactHeight = PosLayout.TableCompactCardHeight(hallWidth);
                // Ten slots per row: a hall of 1000 gives a stride of 100 and a card width of 94.
                var compactStride = hallWidth / 10;
                TableCompactStride = compactStride;
                TableCompactCardWidth = Math.Max(0, compactStride - 6);
            }
            if (TableSequenceHost is not null)
            {
                TableSequenceHost.Width = PosLayout.TableSequencePanelWidth(slotColumns, TableCardWidth);
            }
        }

        if (CategoryStrip is { ActualWidth: > 0 } && CategoryScroller is not null)
        {
            // The inner width is the strip width less padding and border on both sides: 800 with
            // padding 10 and border 1 on each side gives 778.
            var innerW = Math.Max(
                0,
                CategoryStrip.ActualWidth
                - CategoryStrip.Padding.Left
                - CategoryStrip.Padding.Right
                - CategoryStrip.BorderThickness.Left
                - CategoryStrip.BorderThickness.Right);
            // Clearing any fixed width and capping MaxWidth lets the scroller stretch but never
            // grow wider than the strip.
            CategoryScroller.ClearValue(WidthProperty);
            CategoryScroller.MaxWidth = innerW;
            CategoryScroller.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }
}
