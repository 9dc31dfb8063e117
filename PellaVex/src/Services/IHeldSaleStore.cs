/*
 * Storage contract for held sales: add one and get its int result, list all, or delete one by int
 * id.
 */
using PellaVex.Models;

namespace PellaVex.Services;

public interface IHeldSaleStore
{
    Task<int> AddHeldSaleAsync(HeldSale held, CancellationToken cancellationToken = default);
    Task<List<HeldSale>> GetHeldSalesAsync(CancellationToken cancellationToken = default);
    Task DeleteHeldSaleAsync(int id, CancellationToken cancellationToken = default);
}
