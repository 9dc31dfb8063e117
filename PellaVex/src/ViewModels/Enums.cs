/*
 * View-model contracts for screen navigation and held-sale prompts, plus the two table-pick
 * purposes, join and move.
 */
using PellaVex.Models;

namespace PellaVex.ViewModels;

public interface IAppNavigator
{
    void ShowLogin(string message = null);
    void ShowMainPos(Branch branch, MenuResource resource);
    void RequestExit();
}

public interface IHeldSalePrompt
{
    /// <summary>
    /// The delete callback lets the picker remove a held sale while the list is shown.
    /// </summary>
    HeldSale PickHeldSale(IReadOnlyList<HeldSale> held, Func<HeldSale, Task> delete);
    bool ConfirmHoldCurrent();
}

public enum TablePickPurpose { Join = 0, Move = 1 }
