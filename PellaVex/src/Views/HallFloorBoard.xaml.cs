/*
 * Sizes a board of hall cells from its view model and reports clicks on them. Whenever the control
 * resizes or gets a new data context, it passes its usable width and an owner window width to
 * HallBoardViewModel.Fit. It then copies the five computed layout values into its own dependency
 * properties, which the markup binds to. Clicks on non-empty cells are raised through CellClick
 * with the clicked cell.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PellaVex.ViewModels;

namespace PellaVex.Views
{
    /// <summary>
    /// 桌位大厅。
    /// 版式由 <see cref="HallBoardViewModel.Fit"/> 统一算，本类只挂在 DataContext 上并把 SizeChanged / DataContextChanged 转交。
    /// </summary>
    public partial class HallFloorBoard : UserControl
    {
        // ====== 绑定属性 (由 HallBoardViewModel.Fit 的 5 个版式属性推到这里) ======
        public static readonly DependencyProperty SequenceHostWidthProperty = DependencyProperty.Register(nameof(SequenceHostWidth), typeof(double), typeof(HallFloorBoard), new PropertyMetadata(0.0));
        public static readonly DependencyProperty SequenceCardWidthProperty = DependencyProperty.Register(nameof(SequenceCardWidth), typeof(double), typeof(HallFloorBoard), new PropertyMetadata(0.0));
        public static readonly DependencyProperty SequenceCardHeightProperty = DependencyProperty.Register(nameof(SequenceCardHeight), typeof(double), typeof(HallFloorBoard), new PropertyMetadata(0.0));
        public static readonly DependencyProperty CardWidthProperty = DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(HallFloorBoard), new PropertyMetadata(0.0));
        public static readonly DependencyProperty CardHeightProperty = DependencyProperty.Register(nameof(CardHeight), typeof(double), typeof(HallFloorBoard), new PropertyMetadata(0.0));

        public double SequenceHostWidth { get => (double)GetValue(SequenceHostWidthProperty); set => SetValue(SequenceHostWidthProperty, value); }
        public double SequenceCardWidth { get => (double)GetValue(SequenceCardWidthProperty); set => SetValue(SequenceCardWidthProperty, value); }
        public double SequenceCardHeight { get => (double)GetValue(SequenceCardHeightProperty); set => SetValue(SequenceCardHeightProperty, value); }
        public double CardWidth { get => (double)GetValue(CardWidthProperty); set => SetValue(CardWidthProperty, value); }
        public double CardHeight { get => (double)GetValue(CardHeightProperty); set => SetValue(CardHeightProperty, value); }

        // 板块点击事件
        public event Action<HallCell>? CellClick;

        public HallFloorBoard()
        {
            InitializeComponent();
            // 纯转发：版式全部在 HallBoardViewModel.Fit 里算，这里只负责把事件转交给 Fit 并推到绑定属性。
            SizeChanged += (_, _) => Fit();
            // Refitting on a data context change sizes a view model bound after layout, without
            // waiting for the next resize.
            DataContextChanged += (_, _) => Fit();
        }

        private void Fit()
        {
            // Skips when no HallBoardViewModel is bound, or before the first layout pass while
            // ActualWidth is still 0.
            if (DataContext is not HallBoardViewModel vm || ActualWidth <= 0) return;
            // Reserves 20 units and clamps at zero: an ActualWidth of 820 gives 800, and an
            // ActualWidth of 15 gives 0.
            double gridW = System.Math.Max(0, ActualWidth - 20);
            // Takes the width of the hosting window's owner, then the application's main window,
            // and 0 when neither can be found.
            double ownerW = System.Windows.Window.GetWindow(this)?.Owner?.ActualWidth ?? System.Windows.Application.Current?.MainWindow?.ActualWidth ?? 0;
            vm.Fit(gridW, ownerW);
            // These are read only after vm.Fit returns, so the bound properties carry the layout
            // just computed.
            SequenceHostWidth = vm.SequenceHostWidth;
            SequenceCardWidth = vm.SequenceCardWidth;
            SequenceCardHeight = vm.SequenceCardHeight;
            CardWidth = vm.CardWidth;
            CardHeight = vm.CardHeight;
        }

        // 板块点击 -> 上抛给调用方
        private void OnCellClick(object sender, MouseButtonEventArgs e)
        {
            // Only a sender whose DataContext is a non-empty HallCell counts; any other click
            // returns with the event unhandled, so it keeps routing.
            if ((sender as FrameworkElement)?.DataContext is not HallCell cell || cell.IsEmpty)
                return;
            // Marking the event handled before raising CellClick stops parent elements from also
            // reacting to the same mouse press.
            e.Handled = true;
            CellClick?.Invoke(cell);
        }
    }
}
