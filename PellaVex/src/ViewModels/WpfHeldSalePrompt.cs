/*
 * Implements IHeldSalePrompt with WPF dialogs, asking the owner factory for the parent window on
 * each call.
 */
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Views;

namespace PellaVex.ViewModels;

/// <summary>WPF prompt for held sales list.</summary>
public sealed class WpfHeldSalePrompt : IHeldSalePrompt
{
    private readonly Func<System.Windows.Window> _owner;

    public WpfHeldSalePrompt(Func<System.Windows.Window> owner) => _owner = owner;

    public HeldSale? PickHeldSale(IReadOnlyList<HeldSale> held, Func<HeldSale, Task> delete)
    {
        var view = new HeldSalesWindow(held, delete);
        // Only a dialog result of true returns the picked sale; cancelling or closing the window
        // returns null.
        return DialogChrome.Show(view, _owner()) == true ? view.Picked : null;
    }

    public bool ConfirmHoldCurrent()
        => ConfirmDialog.Ask(
            "Current sale is in progress.",
            "Recall Sale",
            "Hold Current & Recall",
            "Cancel",
            _owner());
}
