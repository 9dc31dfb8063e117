using System.Windows;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// The five-step close. Counts are typed on the number pad; the view model ends the dialog with
/// Done (true) or Cancel (false), and only true lets the caller close the day.
/// </summary>
public partial class CashupCloseWindow : Window
{
    public CashupCloseWindow(CashupCloseViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PromptNumber = title =>
        {
            var pad = new NumberPadWindow(title);
            return DialogChrome.Show(pad, this) == true ? pad.Result : null;
        };
        viewModel.RequestClose += accepted =>
        {
            DialogResult = accepted;
            Close();
        };
    }
}
