/*
 * Modal dialog that asks who is cancelling an order and why. Once it closes with DialogResult
 * true, the choice is read from PersonId, StaffName and Reason. The list opens with a placeholder
 * and a fixed entry ahead of the supplied staff. Both the Save button state and OnSave check
 * OrderCancelRules.CanSave against the selected person id.
 */
using System.Windows;
using System.Windows.Controls;
using PellaVex.Helpers;

namespace PellaVex.Views;

public partial class OrderCancelWindow : Window
{
    public int PersonId { get; private set; } = -1;
    public string StaffName { get; private set; } = "";
    public string Reason { get; private set; } = "";

    public OrderCancelWindow(IReadOnlyList<OrderCancelStaff> staffs)
    {
        InitializeComponent();
        // The placeholder carries -1, the same value as the PersonId default, so a closed dialog
        // that never saved reports -1.
        StaffBox.Items.Add(new OrderCancelStaff { PersonId = -1, Name = "Select staff" });
        StaffBox.Items.Add(new OrderCancelStaff { PersonId = 0, Name = "BOSS" });
        foreach (var s in staffs)
            StaffBox.Items.Add(s);
        StaffBox.SelectedIndex = 0;
        Loaded += (_, _) => StaffBox.Focus();
    }

    private void OnStaffChanged(object sender, SelectionChangedEventArgs e)
    {
        // SaveButton is enabled only while the selection is an OrderCancelStaff whose id passes
        // CanSave.
        SaveButton.IsEnabled = StaffBox.SelectedItem is OrderCancelStaff staff
            && OrderCancelRules.CanSave(staff.PersonId);
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (StaffBox.SelectedItem is not OrderCancelStaff staff)
            return;
        // CanSave is checked again here so nothing is saved even if the button was somehow enabled
        // for a rejected id.
        if (!OrderCancelRules.CanSave(staff.PersonId))
            return;

        PersonId = staff.PersonId;
        StaffName = staff.Name;
        Reason = ReasonBox.Text ?? "";
        DialogResult = true;
        Close();
    }
}
