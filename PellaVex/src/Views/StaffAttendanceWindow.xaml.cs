using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PellaVex.Services;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// The attendance board: one card per staff member for the business day, with the clock button,
/// the admin lock and the ⋯ menu (edit, face, resign) that opens only while unlocked.
/// </summary>
public partial class StaffAttendanceWindow : Window
{
    public StaffAttendanceWindow(StaffAttendanceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += FadeClose;
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    private void FadeClose()
    {
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Locked, the view model only reports the lock; unlocked, the menu items run the row's
    /// commands in the order StaffMoreMenu lists them.
    /// </summary>
    private void OnMore(object sender, RoutedEventArgs e)
    {
        if (DataContext is not StaffAttendanceViewModel vm
            || sender is not FrameworkElement { DataContext: StaffCardViewModel row } button)
            return;
        if (!StaffMoreMenu.CanOpen(vm.AdminUnlocked))
        {
            vm.MoreCommand.Execute(row);
            return;
        }
        ICommand[] commands = [vm.EditStaffCommand, vm.EnrollFaceCommand, vm.ResignStaffCommand];
        var labels = StaffMoreMenu.Labels();
        var menu = new ContextMenu { PlacementTarget = button };
        for (var i = 0; i < labels.Count; i++)
            menu.Items.Add(new MenuItem { Header = labels[i], Command = commands[i], CommandParameter = row });
        menu.IsOpen = true;
    }
}
