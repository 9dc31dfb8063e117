/*
 * Plain yes/no dialog whose button captions can be replaced; Yes closes with DialogResult true, No
 * with false.
 */
using System.Windows;

namespace PellaVex.Views;

public partial class YesNoWindow : Window
{
    public YesNoWindow(string header, string text, string yesText = "Yes", string noText = "No")
    {
        InitializeComponent();
        Title = header;
        TitleText.Text = header;
        MessageText.Text = text;
        YesButton.Content = yesText;
        NoButton.Content = noText;
    }

    private void OnYes(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnNo(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
