using System.Windows;
using PellaVex.Services;

namespace PellaVex.Views;

/// <summary>
/// Table setup: how many tables and the first table number. It opens only past the setup
/// password of the day (<see cref="SetupGate"/>), because the setup that follows rebuilds the
/// tables and opens the printer settings.
/// </summary>
public partial class SetupWindow : Window
{
    public SetupWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public int TableCount { get; private set; }
    public int StartFrom { get; private set; }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!SetupGate.Matches(PasswordBox.Password))
        {
            ErrorText.Text = "Wrong password";
            return;
        }
        if (!int.TryParse(TableCountBox.Text.Trim(), out var count) || count <= 0
            || !int.TryParse(StartFromBox.Text.Trim(), out var startFrom))
        {
            ErrorText.Text = "Enter the number of tables and the first table number";
            return;
        }
        TableCount = count;
        StartFrom = startFrom;
        DialogResult = true;
        Close();
    }
}
