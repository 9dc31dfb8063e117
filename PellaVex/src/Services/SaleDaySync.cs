using System.Globalization;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// The sales list's day tools: one business day pushed to the server (POS → DB) or taken back
/// from it (DB → POS), and the listed sales checked against the server's. The paths are on v2
/// beside the other sale endpoints: POST /Sales/day (p_day, p_sales) replaces the server's sales
/// of that day and answers the server id of each; GET /Sales/day?p_begin=&amp;p_end= gives the
/// server's sales of those business days, and GET /Sales/ids?p_ids= the named ones, both as
/// /Sales/all rows. The server turns days into times with the branch's open and close hours.
/// </summary>
public static class SaleDaySync
{
    public const string DayPath = RestApiService.V2Prefix + "/Sales/day";
    public const string IdsPath = RestApiService.V2Prefix + "/Sales/ids";

    public static bool IsSingleDay(DateTime begin, DateTime end) => begin.Date == end.Date;

    public static async Task UploadDayAsync(RestApiService api, SaleRepository sales, DateTime day, string token)
    {
        var dayText = Day(day);
        // The branch hours are not in hand here; the server applies them, so the widest window any
        // hours can give (the day and the morning after) is sent and the server keeps its part.
        var (begin, end) = BusinessDay.GetSalesCreatedRange(dayText, Day(day.AddDays(1)), 0, 0);
        var local = await sales.GetSalesAsync(begin, end).ConfigureAwait(false);
        var response = await api.PostFormAsync(DayPath,
        [
            new("p_day", dayText),
            new("p_sales", JsonSerializer.Serialize(local, OrderJson.Options)),
        ], token).ConfigureAwait(false);
        if (!response.Status || response.Response.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Error) ? "Upload failed" : response.Error);

        // Each local row takes the id the server keeps it under, new or kept.
        foreach (var map in response.Response.Deserialize<List<Sync2Mapping>>(JsonOptions.Default) ?? [])
        {
            if (map.Id > 0 && map.SaleId > 0)
                await sales.UpdateSaleSyncedAndSaleIdAsync(map.Id, map.SaleId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Replaces the local sales of the day with the server's. Rows whose JSON cannot be read are
    /// counted as skipped; every row is read before anything local is deleted.
    /// </summary>
    public static async Task<(int Imported, int Skipped)> DownloadDayAsync(RestApiService api, SaleRepository sales,
        string day, int openTime, int closeTime, string token)
    {
        var rows = await GetRowsAsync(api, $"{DayPath}?p_begin={day}&p_end={day}", token).ConfigureAwait(false);
        var parsed = new List<PosSale>();
        var skipped = 0;
        foreach (var row in rows)
        {
            try { parsed.Add(BackupRecoveryService.MapRecoveredSale(row)); }
            catch (JsonException ex)
            {
                skipped++;
                AppLog.Warn("[Sale] day download row skipped: " + ex.Message);
            }
        }

        var (begin, end) = BusinessDay.GetSalesCreatedRange(day, day, openTime, closeTime);
        // DeleteSalesRangeAsync stops before its end, while the window's end is the last second of
        // the close hour; ":60" sorts just after that second.
        await sales.DeleteSalesRangeAsync(begin, end[..^2] + "60").ConfigureAwait(false);
        foreach (var sale in parsed)
            await sales.AddSaleAsync(sale).ConfigureAwait(false);
        return (parsed.Count, skipped);
    }

    /// <summary>
    /// Matches the local sales with the server's of the same days by server sale id. A local sale
    /// the server lacks (or never got an id for) is LOCAL_ONLY, a server sale no local one names is
    /// REMOTE_ONLY, and a pair whose rounded amount or voucher differ is MISMATCH.
    /// </summary>
    public static async Task<SaleVerifySnapshot> VerifyAsync(RestApiService api, IReadOnlyList<PosSale> local,
        string beginDay, string endDay, string token)
    {
        var remote = new Dictionary<int, PosSale>();
        foreach (var row in await GetRowsAsync(api, $"{DayPath}?p_begin={beginDay}&p_end={endDay}", token).ConfigureAwait(false))
        {
            var sale = BackupRecoveryService.MapRecoveredSale(row);
            remote[sale.SaleId] = sale;
        }

        var rows = new List<SaleVerifyRow>();
        int ok = 0, localOnly = 0, mismatch = 0;
        var matched = new HashSet<int>();
        foreach (var sale in local)
        {
            var row = new SaleVerifyRow
            {
                LocalId = sale.Id,
                LocalSaleId = sale.SaleId,
                LocalAmount = sale.RoundedDue,
                LocalVoucher = sale.AmountVoucher,
            };
            if (sale.SaleId <= 0 || !remote.TryGetValue(sale.SaleId, out var server))
            {
                localOnly++;
                row.StatusType = "LOCAL_ONLY";
                row.Remark = "Not on the server";
                rows.Add(row);
                continue;
            }

            matched.Add(sale.SaleId);
            if (server.RoundedDue == sale.RoundedDue && server.AmountVoucher == sale.AmountVoucher)
            {
                ok++;
                continue;
            }

            mismatch++;
            row.RemoteSaleId = server.SaleId;
            row.RemoteAmount = server.RoundedDue;
            row.RemoteVoucher = server.AmountVoucher;
            row.StatusType = "MISMATCH";
            row.Remark = server.RoundedDue != sale.RoundedDue ? "Amount differs" : "Voucher differs";
            rows.Add(row);
        }

        var remoteOnly = 0;
        foreach (var server in remote.Values.Where(s => !matched.Contains(s.SaleId)))
        {
            remoteOnly++;
            rows.Add(new SaleVerifyRow
            {
                RemoteSaleId = server.SaleId,
                RemoteAmount = server.RoundedDue,
                RemoteVoucher = server.AmountVoucher,
                StatusType = "REMOTE_ONLY",
                Remark = "Not on this POS",
            });
        }

        return new SaleVerifySnapshot { Ok = ok, LocalOnly = localOnly, Mismatch = mismatch, RemoteOnly = remoteOnly, Rows = rows };
    }

    /// <summary>Uploads the sales with sync2 and stores the server id each one got.</summary>
    public static async Task FixLocalOnlyAsync(ISaleTransport transport, SaleRepository sales, IReadOnlyList<PosSale> local,
        string token)
    {
        var maps = await transport.PostSync2Async(local, token).ConfigureAwait(false);
        foreach (var map in maps)
        {
            if (map.Id > 0 && map.SaleId > 0)
                await sales.UpdateSaleSyncedAndSaleIdAsync(map.Id, map.SaleId).ConfigureAwait(false);
        }
    }

    /// <summary>Adds the named server sales locally; returns how many were added.</summary>
    public static async Task<int> FixRemoteOnlyAsync(RestApiService api, SaleRepository sales, IReadOnlyList<int> saleIds,
        string token)
    {
        var ids = string.Join(",", saleIds.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        var added = 0;
        foreach (var row in await GetRowsAsync(api, $"{IdsPath}?p_ids={ids}", token).ConfigureAwait(false))
        {
            try
            {
                await sales.AddSaleAsync(BackupRecoveryService.MapRecoveredSale(row)).ConfigureAwait(false);
                added++;
            }
            catch (JsonException ex)
            {
                AppLog.Warn("[Sale] remote-only row skipped: " + ex.Message);
            }
        }
        return added;
    }

    private static async Task<List<JsonElement>> GetRowsAsync(RestApiService api, string pathAndQuery, string token)
    {
        var response = await api.GetAsync(pathAndQuery, token).ConfigureAwait(false);
        if (!response.Status || response.Response.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Error) ? "Could not read sales" : response.Error);
        return response.Response.EnumerateArray().ToList();
    }

    private static string Day(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
