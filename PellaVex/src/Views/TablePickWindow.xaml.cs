/*
 * Modal picker that lets the user toggle tables on a hall board for joining into or moving from a
 * host table. Tile clicks go to the board model's Toggle, and OK asks the model to Confirm; only a
 * non-null result is copied into SelectedIds and ends the dialog true.
 */
using System.Collections.Generic;
using PellaVex.ViewModels;
using System.Windows;

namespace PellaVex.Views;

public partial class TablePickWindow : Window
{
    private readonly HallBoardViewModel _model;
    /// <summary>
    /// Filled only on a successful OK; Ask returns it only when the dialog result is true.
    /// </summary>
    public List<int> SelectedIds { get; } = [];

    public TablePickWindow(HallBoardViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = model;
        Board.CellClick += OnTile;
    }

    /// <summary>
    /// Returns null on cancel or close, otherwise the ids confirmed by the board model in join or
    /// move mode.
    /// </summary>
    public static List<int>? Ask(TablePickPurpose purpose, int hostId, TableFloorViewModel floor)
    {
        // Any purpose other than Join is treated as Move.
        var mode = purpose == TablePickPurpose.Join
            ? HallBoardMode.Join : HallBoardMode.Move;
        var model = new HallBoardViewModel(floor, mode, hostId);
        var window = new TablePickWindow(model) { Owner = Application.Current?.MainWindow };
        return Helpers.DialogChrome.Show(window) == true ? window.SelectedIds : null;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var chosen = _model.Confirm();
        // A null from Confirm keeps the window open with nothing recorded.
        if (chosen == null) return;
        SelectedIds.Clear();
        SelectedIds.AddRange(chosen);
        DialogResult = true;
        Close();
    }

    private void OnTile(HallCell cell) => _model.Toggle(cell);
}
