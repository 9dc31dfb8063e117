/*
 * Lists held sales with a preview so the user can recall or delete one. The constructor copies the
 * supplied list into an observable collection that backs the list control. Refresh rebuilds the
 * button states and the preview from the current selection after each change. Recall stores the
 * selection in Picked and closes with a true result. Delete asks for confirmation, awaits the
 * host's callback, then drops the row locally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Views
{
    /// <summary>
    /// Recall-sale picker. The host (Cashier) loads the ON-HOLD sales and supplies a
    /// delete callback; this window just picks one. Double-click or "Recall" returns it to the
    /// caller. Deleting one goes through the callback.
    /// </summary>
    public partial class HeldSalesWindow : Window
    {
        private readonly ObservableCollection<HeldSale> _held;
        private readonly Func<HeldSale, Task> _delete;

        public HeldSalesWindow(IReadOnlyList<HeldSale> held, Func<HeldSale, Task> delete)
        {
            InitializeComponent();
            // Deleted rows are removed from this collection, not from the caller's list.
            _held = new ObservableCollection<HeldSale>(held);
            _delete = delete;
            HeldList.ItemsSource = _held;
            // Preselecting the first row starts Recall and Delete enabled; with no rows nothing is
            // selected and the empty text shows.
            if (_held.Count > 0) HeldList.SelectedIndex = 0;
            // Sets the initial state even when the list is empty and no selection change fires.
            Refresh();
        }

        /// <summary>The sale the cashier asked to recall (null when they closed without picking).</summary>
        public HeldSale? Picked { get; private set; }

        private HeldSale? Selected => HeldList.SelectedItem as HeldSale;

        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Refresh();

        private void Refresh()
        {
            var sel = Selected;
            EmptyText.Visibility = _held.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RecallButton.IsEnabled = sel != null;
            DeleteButton.IsEnabled = sel != null;
            if (sel == null)
            {
                PreviewTitle.Text = "Select a held sale";
                PreviewLines.ItemsSource = null;
                PreviewTotal.Text = "";
                return;
            }
            PreviewTitle.Text = $"{sel.NumberText}  ·  {sel.TimeText}  ·  {sel.ItemCountText}";
            PreviewLines.ItemsSource = sel.Cart.Lines;
            // A null total shows as an empty string.
            PreviewTotal.Text = sel.TotalText ?? "";
        }

        private void OnRecall(object sender, RoutedEventArgs e)
        {
            var sel = Selected;
            // Also guards the double-click path when no row is selected.
            if (sel == null) return;
            Picked = sel;
            DialogResult = true;
            Close();
        }

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e) => OnRecall(sender, e);

        private async void OnDelete(object sender, RoutedEventArgs e)
        {
            var sel = Selected;
            if (sel == null) return;
            bool ok = ConfirmDialog.Ask("Delete this held sale?", "Held Sales",
                yesText: "Delete", noText: "Cancel", owner: this);
            if (!ok) return;
            try
            {
                // The row is removed locally only after the callback completes; if it throws, the
                // row stays and the error is logged.
                await _delete(sel); // the host decides how the sale is removed
                int index = HeldList.SelectedIndex;
                _held.Remove(sel);
                // Keeps the same position, or the new last row. Deleting index 2 of 3 gives Min(2,
                // 1) = 1; deleting the only row gives -1, which clears the selection.
                HeldList.SelectedIndex = Math.Min(index, _held.Count - 1);
                Refresh();
            }
            catch (Exception ex)
            {
                AppLog.Error("[Hold] delete failed: " + ex.Message);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Picked stays null on this path.
            DialogResult = false;
            Close();
        }
    }
}
