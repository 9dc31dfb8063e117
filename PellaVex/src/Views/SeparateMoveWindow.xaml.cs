/*
 * Lets the user pick how many units of each order line to move from one table to another. Each
 * line with a positive count gets a SeparateQtyLine, whose MoveCount the plus and minus buttons
 * step between zero and that line's count. On apply, each line with a nonzero choice is copied
 * with that count into Moved, and the dialog closes with true. If nothing was chosen, an alert is
 * shown and the dialog stays open.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Views;

public sealed class SeparateQtyLine : ViewModelBase
{
    private int _moveCount;

    public SeparateQtyLine(PosOrderItem source)
    {
        Source = source;
        Available = source.Count;
    }

    public PosOrderItem Source { get; }

    public string Name => Source.Name;

    public string PriceText => Source.Price.ToString("0.00");

    public int Available { get; }

    /// <summary>
    /// The setter is private, so only Increase and Decrease change it; each change re-raises
    /// CanMinus and CanPlus so the button states follow.
    /// </summary>
    public int MoveCount
    {
        get => _moveCount;
        private set
        {
            if (SetProperty(ref _moveCount, value))
            {
                RaisePropertyChanged(nameof(CanMinus));
                RaisePropertyChanged(nameof(CanPlus));
            }
        }
    }

    public bool CanMinus => MoveCount > 0;

    public bool CanPlus => MoveCount < Available;

    public void Decrease()
    {
        if (CanMinus)
        {
            MoveCount--;
        }
    }

    public void Increase()
    {
        if (CanPlus)
        {
            MoveCount++;
        }
    }
}

public partial class SeparateMoveWindow : Window
{
    /// <summary>Lines with the quantities chosen to move.</summary>
    public List<PosOrderItem> Moved { get; } = [];

    public SeparateMoveWindow(
        string fromName,
        string toName,
        IReadOnlyList<PosOrderItem> sourceItems)
    {
        InitializeComponent();
        FromName = fromName;
        ToName = toName;
        RouteText = $"{fromName}  →  {toName}";
        // Counts only lines with a positive quantity, the same lines listed below.
        LineCountText = sourceItems.Count(item => item.Count > 0).ToString();
        DataContext = this;
        LineList.ItemsSource = sourceItems
            .Where(item => item.Count > 0)
            .Select(item => new SeparateQtyLine(item))
            .ToList();
    }

    public string FromName { get; }
    public string ToName { get; }
    public string RouteText { get; }
    public string LineCountText { get; }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Cleared first, so applying again after the alert does not add lines twice.
        Moved.Clear();
        if (LineList.ItemsSource is not IEnumerable<SeparateQtyLine> lines)
        {
            DialogResult = false;
            Close();
            return;
        }

        foreach (var line in lines)
        {
            if (line.MoveCount <= 0)
            {
                continue;
            }

            // Count is set on the object returned by CloneItem, not on line.Source: a line of 3
            // with 2 chosen yields Count 2 in Moved.
            var clone = OrderJson.CloneItem(line.Source);
            clone.Count = line.MoveCount;
            Moved.Add(clone);
        }

        if (Moved.Count == 0)
        {
            AlertDialog.Show("Choose how many to move.", "Receipt", this);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnMinus(object sender, RoutedEventArgs e)
    {
        // Each button's DataContext is its row's SeparateQtyLine, so the click changes only that
        // row.
        if ((sender as FrameworkElement)?.DataContext is SeparateQtyLine line)
        {
            line.Decrease();
        }
    }

    private void OnPlus(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SeparateQtyLine line)
        {
            line.Increase();
        }
    }
}
