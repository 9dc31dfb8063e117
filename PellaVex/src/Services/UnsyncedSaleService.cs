/*
 * Pushes locally stored sales that are not yet marked synced to the server, then retries pending
 * cashups. TrySyncAsync reads unsynced rows from SaleRepository, posts them together through
 * ISaleTransport, writes back each valid server sale id, calls ResendPendingCashupsAsync and
 * returns how many rows the repository still reports unsynced. Cashup resend reads its pending
 * list from the repository's CashupResend store and runs under a static gate keyed by that store's
 * file path, shared by all instances.
 */
using System.Collections.Concurrent;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class UnsyncedSaleService
{
    private readonly SaleRepository _sales;
    private readonly ISaleTransport _transport;

    public UnsyncedSaleService(SaleRepository sales, ISaleTransport transport)
    {
        _sales = sales;
        _transport = transport;
    }

    public Task<List<PosSale>> GetUnsyncedAsync(CancellationToken cancellationToken = default) =>
        _sales.GetSalesUnSyncedAsync(null, null, cancellationToken);

    public async Task<int> LogUnsyncedAsync(CancellationToken cancellationToken = default)
    {
        List<PosSale> rows = await GetUnsyncedAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info($"[Sale] Unsynced count={rows.Count}");
        return rows.Count;
    }

    /// <summary>Posts unsynced sales via sync2, then resends pending cashups.</summary>
    public async Task<int> TrySyncAsync(
        string? accessToken,
        CancellationToken cancellationToken = default)
    {
        List<PosSale> rows = await GetUnsyncedAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info($"[Sale] Unsynced count={rows.Count}");

        // Without a token nothing is sent; the unsynced count is returned unchanged.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return rows.Count;
        }

        // Even with no sales to post, pending cashups are still retried.
        if (rows.Count == 0)
        {
            await ResendPendingCashupsAsync(accessToken, cancellationToken).ConfigureAwait(false);
            return 0;
        }

        IReadOnlyList<Sync2Mapping> mappings;
        try
        {
            mappings = await _transport.PostSync2Async(rows, accessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A thrown post updates no row, still retries cashups and returns the full count, so
            // the same rows are offered again on the next pass.
            AppLog.Warn($"[Sale] sync2 exception: {ex.Message}");
            await ResendPendingCashupsAsync(accessToken, cancellationToken).ConfigureAwait(false);
            return rows.Count;
        }

        foreach (Sync2Mapping mapping in mappings)
        {
            // Mappings with a non-positive local id or server sale id are skipped, and that row is
            // not updated.
            if (mapping.SaleId <= 0 || mapping.Id <= 0)
            {
                continue;
            }

            await _sales.UpdateSaleSyncedAndSaleIdAsync(mapping.Id, mapping.SaleId, cancellationToken).ConfigureAwait(false);
        }

        await ResendPendingCashupsAsync(accessToken, cancellationToken).ConfigureAwait(false);

        // Re-reads from the repository rather than subtracting mapped rows, so the result reflects
        // what the store now holds.
        List<PosSale> remaining = await GetUnsyncedAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info($"[Sale] After sync2 remaining unsynced={remaining.Count}");
        return remaining.Count;
    }

    // Per-file gate: a concurrent pass skips instead of double-posting the same
    // day's cashup. The gate is keyed by the cashup file path, so passes for
    // different stores run independently while two passes for the same store
    // can never overlap.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ResendGates =
        new(StringComparer.OrdinalIgnoreCase);

    public async Task ResendPendingCashupsAsync(string? accessToken, CancellationToken cancellationToken = default)
    {
        // Without a token there is nothing to send.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        CashupResendStore store = _sales.CashupResend;
        // Under a race GetOrAdd may run the factory twice, but only one semaphore is stored and
        // returned per path; entries are never removed.
        SemaphoreSlim gate = ResendGates.GetOrAdd(store.FilePath, _ => new SemaphoreSlim(1, 1));
        // A zero timeout returns at once when the gate is busy, so an overlapping pass skips
        // instead of waiting.
        if (!await gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            IReadOnlyList<CashupPending> pending = store.Read();
            foreach (CashupPending item in pending)
            {
                PosCashup? cashup;
                try
                {
                    cashup = await _sales.GetCashupAsync(item.Day, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed local read keeps the entry pending and moves on to the next day.
                    AppLog.Warn($"[CASHUP] resend read failed day={item.Day}: {ex.Message}");
                    continue;
                }

                if (cashup is null)
                {
                    // With no local cashup for that day there is nothing to send, so the entry is
                    // cleared rather than retried on every pass.
                    AppLog.Warn($"[CASHUP] resend skipped: no local cashup day={item.Day}");
                    store.Clear(item);
                    continue;
                }

                bool ok;
                try
                {
                    ok = await _transport.PutCashupAsync(cashup, accessToken, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A thrown send is treated like a rejected one: the entry stays pending.
                    AppLog.Warn($"[CASHUP] resend exception day={item.Day}: {ex.Message}");
                    ok = false;
                }

                // Only a confirmed send clears the entry.
                if (ok)
                {
                    store.Clear(item);
                }

                AppLog.Info($"[CASHUP] resend day={item.Day} ok={ok}");
            }
        }
        finally
        {
            // Released in finally so an exception in the loop cannot leave the gate held and block
            // later passes.
            gate.Release();
        }
    }
}
