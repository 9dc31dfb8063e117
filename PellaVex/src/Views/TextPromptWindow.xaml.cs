/*
 * Modal single-line input that shows either a TextBox or, for secret input, a PasswordBox,
 * focusing whichever is visible once loaded. OK stores the trimmed value in Result; Cancel leaves
 * Result null, so callers can tell the two apart.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PellaVex.Views;

/// <summary>Modal single-line input. PIN uses PasswordBox.</summary>
public partial class TextPromptWindow : Window
{
    private readonly bool _isPassword;

    public TextPromptWindow(string title, string prompt, string? initial, bool isPassword = false)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        PromptText.Text = prompt;
        _isPassword = isPassword;

        if (isPassword)
        {
            ValueBox.Visibility = Visibility.Collapsed;
            PasswordValueBox.Visibility = Visibility.Visible;
            PasswordValueBox.Password = initial ?? "";
            // Focus is deferred to Loaded so it is applied once the window is shown.
            Loaded += (_, _) => PasswordValueBox.Focus();
            return;
        }

        ValueBox.Text = initial ?? "";
        // Preselecting the initial text lets typing replace it outright.
        ValueBox.SelectAll();
        Loaded += (_, _) => ValueBox.Focus();
    }

    public string? Result { get; private set; }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var raw = _isPassword ? PasswordValueBox.Password : ValueBox.Text;
        // Trimmed, so input of only spaces ends as an empty string rather than null.
        Result = raw?.Trim() ?? "";
        DialogResult = true;
        Close();
    }
}
