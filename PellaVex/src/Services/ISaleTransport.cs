/*
 * Abstracts how sales, sync batches, sale statuses, cashups and deadlines reach the server. Each
 * call takes the access token explicitly.
 */
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>판매 전송 경로(다중 VPS 대비): HTTP/WS/실패 큐 추상화.</summary>
public interface ISaleTransport
{
    Task<Sale2Result> PostSale2Async(
        PosSale sale,
        SaleOrderPayload? order,
        PosCashup? cashup,
        PurchaseEvent? purchaseEvent,
        IReadOnlyList<object>? pointsLogs,
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Sync2Mapping>> PostSync2Async(
        IReadOnlyList<PosSale> sales,
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<bool> PutSalesStatusAsync(
        IReadOnlyList<int> salesIds,
        PosCashup cashup,
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default bodies report success without doing anything, so an implementation only has to
    /// override these if it really sends cashups or deadlines.
    /// </summary>
    Task<bool> PutCashupAsync(PosCashup cashup, string accessToken, CancellationToken cancellationToken = default) =>
        Task.FromResult(true);

    Task<bool> PostDeadlineAsync(string day, string accessToken, CancellationToken cancellationToken = default) =>
        Task.FromResult(true);
}
