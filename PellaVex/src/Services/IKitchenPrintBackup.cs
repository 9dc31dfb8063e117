/*
 * Contract for sending a backup kitchen print of an order to a place.
 */
using PellaVex.Models;

namespace PellaVex.Services;

public interface IKitchenPrintBackup
{
    void SendKitchenPrintBackup(PosOrder filteredOrder, int placeId, string slipType, string purpose, string message);
}
