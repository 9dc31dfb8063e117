using System;
using System.Windows;
using System.Windows.Controls;
using PellaVex.ViewModels;

namespace PellaVex.Views
{
    /// <summary>
    /// Custom holidays manager. Clicking a day on the calendar toggles it in the view model;
    /// the view model asks the window to close with the accepted/cancelled result.
    /// </summary>
    public partial class HolidaysWindow : Window
    {
        public HolidaysWindow(HolidaysViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The view model decides when the window closes; its accepted flag becomes
            // DialogResult.
            viewModel.RequestClose += accepted =>
            {
                DialogResult = accepted;
                Close();
            };
        }

        // Toggle the picked day, then clear the selection so the same day can be clicked again.
        private void OnPickDate(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not HolidaysViewModel vm)
                return;
            if (HolidayCalendar.SelectedDate is DateTime date)
            {
                vm.ToggleDate(date);
                // Setting SelectedDate to null raises SelectionChanged again; the pattern check on
                // SelectedDate makes that second call do nothing.
                HolidayCalendar.SelectedDate = null;
            }
        }
    }
}
