using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>
/// Explicit values 0 to 2, kept in case the numbers are stored or compared. TablePickPurpose uses a
/// different order for the same words, so Move is 1 and Join is 2 here but Join is 0 and Move is 1
/// there. Convert between the two by name, not by number.
/// </summary>
public enum HallBoardMode
{
    Separate = 0,
    Move = 1,
    Join = 2,
}

public interface IAppNavigator
{
    void ShowLogin(string message = null);
    void ShowMainPos(Branch branch, MenuResource resource);
    void RequestExit();
}

/// <summary>
/// The delete callback lets the picker remove a held sale while it is still open.
/// </summary>
public interface IHeldSalePrompt
{
    HeldSale PickHeldSale(IReadOnlyList<HeldSale> held, Func<HeldSale, Task> delete);
    bool ConfirmHoldCurrent();
}

public enum TablePickPurpose { Join = 0, Move = 1 }
