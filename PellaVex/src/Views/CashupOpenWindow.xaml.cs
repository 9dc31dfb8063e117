using System.Windows;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Opening float by denomination. Each count is typed on the number pad; OK accepts the float
/// (the caller then opens the day), Cancel leaves the day unopened.
/// </summary>
public partial class CashupOpenWindow : Window
{
    public CashupOpenWindow(CashupOpenViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PromptNumber = title =>
        {
            var pad = new NumberPadWindow(title);
            return DialogChrome.Show(pad, this) == true ? pad.Result : null;
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
