/*
 * Runs checkout for one order at a time. It checks the order and table, applies the payment to the
 * business day's cashup, stores the sale and prepared order locally, uploads the sale through
 * ISaleTransport, records the backend sale id on success and resets the dine-in table. The local
 * writes happen before the upload, so a failed or throwing upload still leaves the sale stored
 * with Synced 0 and the cashup marked for resend. The outcome reports SyncPending and the error. A
 * flag set with Interlocked makes a second concurrent call throw instead of wait.
 */
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// 结账流程：[校验] → [cashup 更新 + 本地销售持久化] → sale2 上传 → 成功则回写 sale_id/synced
/// → 堂食清台。
/// </summary>
public sealed class PaymentService
{
    private readonly SaleRepository _sales;
    private readonly LocalPosRepository _local;
    private readonly ISaleTransport _transport;
    private readonly SaleSequenceService _sequence;
    /// <summary>
    /// 0 when idle and 1 while a payment runs; the guard covers calls on this instance only.
    /// </summary>
    private int _inFlight;

    public PaymentService(
        SaleRepository sales,
        LocalPosRepository local,
        ISaleTransport transport,
        SaleSequenceService sequence)
    {
        _sales = sales;
        _local = local;
        _transport = transport;
        _sequence = sequence;
    }

    /// <summary>
    /// <paramref name="serviceType"/> 原样传入 <see cref="SaleBuilder.Build"/>。
    /// </summary>
    public async Task<PaymentOutcome> CompleteAsync(
        PosOrder order,
        PosTable table,
        string paymentMethod,
        PaymentPayData payData,
        decimal sscRate,
        string accessToken,
        int sellerPersonId = 0,
        int closeTime = 0,
        CancellationToken cancellationToken = default,
        string? serviceType = null)
    {
        // 进程内 in-flight 互斥，禁止并发支付。
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            throw new InvalidOperationException("Payment already in progress");
        }

        try
        {
            return await CompleteCoreAsync(
                order, table, paymentMethod, payData, sscRate, accessToken,
                sellerPersonId, closeTime, serviceType, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Resetting in finally releases the guard even when the payment throws.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    private async Task<PaymentOutcome> CompleteCoreAsync(
        PosOrder order,
        PosTable table,
        string paymentMethod,
        PaymentPayData payData,
        decimal sscRate,
        string accessToken,
        int sellerPersonId,
        int closeTime,
        string? serviceType,
        CancellationToken cancellationToken)
    {
        // The order needs a saved id, so an order straight from CreateOrder with Id 0 is rejected,
        // and it needs at least one item.
        if (order.Id <= 0 || order.Items.Count == 0)
        {
            throw new InvalidOperationException("There are no orders selected!!");
        }

        bool isTakeout = order.Takeout;
        if (!isTakeout)
        {
            // Dine-in orders must be the order the table currently points to.
            if (table.OrderId <= 0 || table.OrderId != order.Id)
            {
                throw new InvalidOperationException("There are no orders selected!!");
            }
        }

        // The sale is built from, and the local order saved as, the order returned here, while the
        // upload payload is built from the order passed in.
        PosOrder cloneOrder = SaleBuilder.PrepareOrderForPayment(order, sscRate);
        // The amount due comes from the payment data and is not recomputed from the order.
        decimal amountDue = payData.AmountDue;
        string day = BusinessDay.GetToday(closeTime);

        // The cashup is updated and saved first because Build needs the apply result. The cashup
        // is marked for resend before the upload and cleared only after a successful one.
        PosCashup cashup = await _sales.GetOrCreateCashupAsync(day, cancellationToken).ConfigureAwait(false);
        CashupApplyResult cashupResult = CashupUtil.Apply(cashup, paymentMethod, payData);
        await _sales.UpdateCashupAsync(cashup, cancellationToken).ConfigureAwait(false);
        CashupPending cashupPending = _sales.CashupResend.Mark(cashup.Day);

        PosSale sale = SaleBuilder.Build(
            cloneOrder, paymentMethod, payData, amountDue, cashupResult, _sequence.GetNext(), sellerPersonId, serviceType);
        int localId = await _sales.AddSaleAsync(sale, cancellationToken).ConfigureAwait(false);
        // The id returned by the insert is written back so the sync updates and logs refer to the
        // stored row.
        sale.Id = localId;
        AppLog.Info($"[Sale] Inserted local id={localId} type={sale.Type} synced=0 sequence={sale.Sequence}");

        await _local.UpdateOrderAsync(cloneOrder, cancellationToken).ConfigureAwait(false);

        // pointsLogs 恒为空数组。
        PurchaseEvent? purchaseEvent = SaleBuilder.BuildPurchaseEvent(payData, paymentMethod);
        object[] pointsLogs = Array.Empty<object>();
        SaleOrderPayload orderPayload = SaleBuilder.BuildOrderPayload(sale, order);
        Sale2Result upload = await TryUploadAsync(sale, orderPayload, cashup, purchaseEvent, pointsLogs, accessToken, cancellationToken)
            .ConfigureAwait(false);

        // Success clears the cashup resend even when SaleId is 0, but the sale is marked synced
        // only for a positive SaleId. Success with SaleId 0 therefore leaves Synced 0 and
        // SyncPending true.
        if (upload.Success)
        {
            _sales.CashupResend.Clear(cashupPending);
        }

        if (upload.Success && upload.SaleId > 0)
        {
            sale.SaleId = upload.SaleId;
            sale.Synced = 1;
            await _sales.UpdateSaleSyncAsync(sale.Id, cancellationToken).ConfigureAwait(false);
            await _sales.UpdateSaleSaleIdAsync(sale.Id, upload.SaleId, cancellationToken).ConfigureAwait(false);
            AppLog.Info($"[Sale] sale2 ok localId={sale.Id} sale_id={upload.SaleId}");
        }
        else
        {
            sale.Synced = 0;
            AppLog.Warn($"[Sale] sale2 failed localId={sale.Id} kept synced=0 {upload.Error}");
        }

        // 堂食重置一张桌；外带/送货无桌，跳过。
        if (!isTakeout)
        {
            // The table is reset whether or not the upload succeeded.
            await _local.ResetPaidTableAsync(table, cancellationToken).ConfigureAwait(false);
        }

        // Synced and SyncPending are always opposites; UploadError is null only on a successful
        // upload.
        PaymentOutcome outcome = new()
        {
            Sale = sale,
            LocalSaleId = sale.Id,
            BackendSaleId = sale.SaleId,
            Synced = sale.Synced == 1,
            SyncPending = sale.Synced == 0,
            UploadError = upload.Success ? null : upload.Error
        };
        return outcome;
    }

    private async Task<Sale2Result> TryUploadAsync(
        PosSale sale,
        SaleOrderPayload orderPayload,
        PosCashup cashup,
        PurchaseEvent? purchaseEvent,
        IReadOnlyList<object> pointsLogs,
        string accessToken,
        CancellationToken cancellationToken)
    {
        try
        {
            // Every exception, including cancellation, is caught below and turned into a failed
            // result, so CompleteCoreAsync always gets to finish the local steps.
            return await _transport.PostSale2Async(
                sale, orderPayload, cashup, purchaseEvent, pointsLogs, accessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // 上传异常仅记日志，本地销售保持 synced=0。
            AppLog.Warn($"[Sale] sale2 exception: {ex.Message}");
            return Sale2Result.Fail(ex.Message);
        }
    }
}
