/*
 * Shows the sales list and starts its load after the window appears. A click on a row toggles that
 * row's detail area, unless the click landed inside a checkbox or button.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class SalesListWindow
{
    public SalesListWindow(SalesListViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Loaded += (_, _) =>
        {
            // Queued at Background priority, which is below rendering, so pending layout and
            // drawing run before loading starts; the returned task is not awaited.
            Dispatcher.BeginInvoke(new Action(() => viewModel.LoadAsync()), DispatcherPriority.Background);
        };
    }

    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row || row.DataContext is not SaleRowViewModel item)
        {
            return;
        }

        if (IsInsideControl(e.OriginalSource, row))
        {
            return;
        }

        // The expanded state lives on the item, and DetailsVisibility is set to match, so both
        // flip together.
        item.Expanded = !item.Expanded;
        row.DetailsVisibility = item.Expanded
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Returns false when the source is not a DependencyObject, or when the walk reaches the row
    /// without meeting a checkbox or button.
    /// </summary>
    private static bool IsInsideControl(object source, System.Windows.DependencyObject stop)
    {
        // The hit element is usually a part inside the control's template, so its parents are
        // walked up to the row.
        for (var current = source as System.Windows.DependencyObject; current != null && current != stop; current = VisualParents.Parent(current))
        {
            if (current is CheckBox or System.Windows.Controls.Button)
            {
                return true;
            }
        }

        return false;
    }
}
