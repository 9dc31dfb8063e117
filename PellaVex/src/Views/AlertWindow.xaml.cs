using System.Windows;

namespace PellaVex.Views;

/// <summary>
/// One-button message window, the single-choice counterpart of YesNoWindow.
/// </summary>
public partial class AlertWindow : Window
{
    public AlertWindow(string header, string text)
    {
        InitializeComponent();
        Title = header;
        TitleText.Text = header;
        MessageText.Text = text;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
