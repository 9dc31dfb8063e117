using System.Windows;

namespace PellaVex.Views;

/// <summary>Hidden maintenance console: the caller runs the typed command ("RT", "RS").</summary>
public partial class CommandWindow : Window
{
    public CommandWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => CommandBox.Focus();
    }

    public string CommandText { get; private set; } = "";

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        CommandText = CommandBox.Text.Trim();
        DialogResult = true;
        Close();
    }
}
