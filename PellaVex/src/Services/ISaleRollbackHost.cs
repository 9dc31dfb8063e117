/*
 * Rollback host that finds a table by reference name and applies a restored table with its order.
 */
using PellaVex.Models;

namespace PellaVex.Services;

public interface ISaleRollbackHost
{
    PosTable FindTableByRefName(string refName);
    void ApplyRestoredTable(PosTable table, PosOrder order);
}
