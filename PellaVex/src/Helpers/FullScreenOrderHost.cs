/*
 * Declares the possible results of leaving a full-screen order, and an interface through which a
 * host exposes its tab, layout, table, move and unsent-order state.
 */
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Helpers;

public enum FullOrderLeave
{
    Leave,
    Busy,
    AskDiscard,
    MustSend,
}

public interface IFullScreenOrderHost
{
    bool IsTableTab { get; }
    bool IsReservationTab { get; }
    int PosScreenLayout { get; }
    bool IsOrderBusy { get; }
    bool HasUnconfirmedLines { get; }
    bool HasUnsentOrderChanges { get; }
    bool IsMovingTable { get; }
    int SelectedTableId { get; }
    bool ShowMenuChannel { get; }
}
