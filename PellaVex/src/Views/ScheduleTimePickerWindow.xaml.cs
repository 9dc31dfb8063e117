/*
 * Dialog for choosing a shift's start and end from one shared list of times; on confirm, Result
 * holds both joined as "start ~ end", e.g. "09:00 ~ 18:00", and stays empty otherwise.
 */
using System.Windows;
using PellaVex.Services;

namespace PellaVex.Views;

/// <summary>Staff shift range — Start ~ End.</summary>
public partial class ScheduleTimePickerWindow : Window
{
    public string Result { get; private set; } = "";

    public ScheduleTimePickerWindow()
    {
        InitializeComponent();
        var times = StaffScheduleCodec.TimeOptions();
        StartBox.ItemsSource = times;
        EndBox.ItemsSource = times;
        // If a default is not in the list, that box stays unselected until the user picks a time.
        StartBox.SelectedItem = "09:00";
        EndBox.SelectedItem = "18:00";
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var start = StartBox.SelectedItem as string ?? "";
        var end = EndBox.SelectedItem as string ?? "";
        // If either box is empty, confirm does nothing and the dialog stays open.
        if (start.Length == 0 || end.Length == 0)
        {
            return;
        }

        Result = $"{start} ~ {end}";
        DialogResult = true;
        Close();
    }
}
