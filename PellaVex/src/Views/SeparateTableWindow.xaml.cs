using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Spreads a table's lines over other tables: the counts chosen on the left go to the table tapped
/// on the board, which then lists them. Nothing changes until OK; the caller moves the lines.
/// </summary>
public partial class SeparateTableWindow : Window
{
    private readonly HallBoardViewModel _board;
    /// <summary>Copies of the source lines holding what is still left to hand out.</summary>
    private readonly List<PosOrderItem> _remaining;

    public SeparateTableWindow(TableFloorViewModel floor, int sourceTableId, List<PosOrderItem> items)
    {
        InitializeComponent();
        _board = new HallBoardViewModel(floor, HallBoardMode.Separate, sourceTableId);
        _remaining = items.Where(item => item.Count > 0).Select(OrderJson.CloneItem).ToList();
        Board.DataContext = _board;
        Board.CellClick += OnCell;
        RefreshLines();
    }

    /// <summary>One entry per table that received lines; the items keep ItemId and Line.</summary>
    public IReadOnlyList<SeparateMove> Moves { get; private set; } = [];

    private void RefreshLines() =>
        LineList.ItemsSource = _remaining.Where(item => item.Count > 0).Select(item => new SeparateQtyLine(item)).ToList();

    private void OnCell(HallCell cell)
    {
        if (!cell.CanPick || LineList.ItemsSource is not IEnumerable<SeparateQtyLine> lines) return;
        var chosen = lines.Where(line => line.MoveCount > 0).ToList();
        if (chosen.Count == 0)
        {
            _board.Message = "Choose how many to move.";
            return;
        }

        foreach (var line in chosen)
        {
            // A line sent twice to one table adds up on one row there.
            var target = cell.Items.FirstOrDefault(x => x.ItemId == line.Source.ItemId && x.Line == line.Source.Line);
            if (target == null)
            {
                target = OrderJson.CloneItem(line.Source);
                target.Count = 0;
                cell.Items.Add(target);
            }
            target.Count += line.MoveCount;
            line.Source.Count -= line.MoveCount;
        }

        cell.Updated = true;
        cell.RefreshLines();
        _board.Message = "";
        RefreshLines();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Moves = _board.Cells
            .Where(cell => cell.Updated)
            .Select(cell => new SeparateMove(cell.TableId, cell.Items))
            .ToList();
        DialogResult = true;
        Close();
    }

    private void OnMinus(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SeparateQtyLine line) line.Decrease();
    }

    private void OnPlus(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SeparateQtyLine line) line.Increase();
    }
}
