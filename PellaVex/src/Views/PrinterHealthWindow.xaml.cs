using System.Windows;
using PellaVex.Helpers;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Printer status dialog. Closes itself when its viewmodel raises RequestClose.
/// </summary>
public partial class PrinterHealthWindow : Window
{
    /// <summary>
    /// Handler given to the viewmodel; released once the window is closed so the viewmodel
    /// no longer holds on to it.
    /// </summary>
    private Action? _close;

    public PrinterHealthWindow(PrinterHealthViewModel model)
    {
        InitializeComponent();
        DataContext = model;

        _close = () =>
        {
            // RequestClose may fire after the window has closed or before it is shown; in those
            // cases it is ignored.
            if (!IsVisible)
            {
                return;
            }

            // Setting DialogResult throws when the window was not shown as a dialog,
            // so fall back to a plain Close there.
            try
            {
                DialogResult = true;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        };

        // The stored delegate is the one passed to -= later; if a new lambda were written there,
        // it would not unsubscribe.
        model.RequestClose += _close;
        // Unsubscribing on Closed stops the view model, which may live longer than the window,
        // from keeping this closed window alive. Clearing _close makes a second Closed run do
        // nothing.
        Closed += (_, _) =>
        {
            if (_close == null)
            {
                return;
            }

            model.RequestClose -= _close;
            _close = null;
        };
    }

    /// <summary>Show as a dialog.</summary>
    public static void Show(PrinterHealthViewModel model)
        => DialogChrome.Show(new PrinterHealthWindow(model));
}
