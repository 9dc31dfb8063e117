using System.Globalization;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Sends sales and cash-ups to the backend over HTTP. The sale endpoints are on v2: POST
/// /Sales/sale2 (one paid sale), POST /Sales/sync2 (sales uploaded later), PUT /Sales/status
/// (voided sales); the day's cash-up goes to PUT /Cashup and the close to POST /Cashup/deadline.
/// Bodies are forms with p_ fields holding JSON. A failure is returned, never thrown.
/// </summary>
public sealed class SaleApiService : ISaleTransport
{
    private readonly RestApiService _api;

    public SaleApiService(RestApiService api)
    {
        _api = api;
    }

    public async Task<Sale2Result> PostSale2Async(PosSale sale, SaleOrderPayload? order, PosCashup? cashup,
        PurchaseEvent? purchaseEvent, IReadOnlyList<object>? pointsLogs, string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await _api.PostFormAsync(RestApiService.V2Prefix + "/Sales/sale2",
        [
            new("p_sale", Json(sale)),
            new("p_order", order is null ? "" : Json(order)),
            new("p_cashup", cashup is null ? "" : Json(cashup)),
            new("p_purchase_event", purchaseEvent is null ? "" : Json(purchaseEvent)),
            new("p_points_logs", Json(pointsLogs ?? [])),
        ], accessToken, cancellationToken).ConfigureAwait(false);
        if (!response.Status)
            return Sale2Result.Fail(response.Error ?? "sale2 failed");
        return response.Response.ValueKind == JsonValueKind.Object
               && response.Response.TryGetProperty("sale_id", out var id)
            ? Sale2Result.Ok(id.Deserialize<int>(JsonOptions.Default))
            : Sale2Result.Fail("sale2 reply has no sale_id");
    }

    public async Task<IReadOnlyList<Sync2Mapping>> PostSync2Async(IReadOnlyList<PosSale> sales, string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await _api.PostFormAsync(RestApiService.V2Prefix + "/Sales/sync2",
            [new("p_sales", Json(sales))], accessToken, cancellationToken).ConfigureAwait(false);
        if (!response.Status || response.Response.ValueKind != JsonValueKind.Array)
            return [];
        return response.Response.Deserialize<List<Sync2Mapping>>(JsonOptions.Default) ?? [];
    }

    public async Task<bool> PutSalesStatusAsync(IReadOnlyList<int> salesIds, PosCashup cashup, string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await _api.PutFormAsync(RestApiService.V2Prefix + "/Sales/status",
            [new("p_sale_ids", Json(salesIds)), new("p_cashup", Json(cashup))], accessToken, cancellationToken).ConfigureAwait(false);
        return response.Status;
    }

    public async Task<bool> PutCashupAsync(PosCashup cashup, string accessToken, CancellationToken cancellationToken = default)
    {
        var response = await _api.PutFormAsync("/Cashup", [new("p_cashup", Json(cashup))], accessToken, cancellationToken)
            .ConfigureAwait(false);
        return response.Status;
    }

    public async Task<bool> PostDeadlineAsync(string day, string accessToken, CancellationToken cancellationToken = default)
    {
        var response = await _api.PostFormAsync("/Cashup/deadline", [new("p_day", day)], accessToken, cancellationToken)
            .ConfigureAwait(false);
        return response.Status;
    }

    private static string Json<T>(T value) => JsonSerializer.Serialize(value, OrderJson.Options);
}
