using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.Json;

using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// The day-bound half of the cashup flow: opening the till, closing it, and keeping a
/// marker of whether the business day is closed.
/// </summary>
public sealed class CashupDayService
{
    public const string ClosedBusinessFile = "closed-business.json";

    private readonly SaleRepository _sales;
    private readonly ISaleTransport _transport;

    public CashupDayService(SaleRepository sales, ISaleTransport transport)
    {
        _sales = sales;
        _transport = transport;
    }

    /// <summary>Where the closed-business marker is kept.</summary>
    public static string ClosedBusinessPath { get; set; } = AppPaths.GetFile(ClosedBusinessFile);

    /// <summary>
    /// The opening float counted by denomination.
    /// </summary>
    public static decimal SumOpenAmount(PosCashup cashup) => Money.Round2(
        (cashup.Open5Cent * 0.05m)
        + (cashup.Open10Cent * 0.10m)
        + (cashup.Open20Cent * 0.20m)
        + (cashup.Open50Cent * 0.50m)
        + (cashup.Open1Rm * 1m)
        + (cashup.Open5Rm * 5m)
        + (cashup.Open10Rm * 10m)
        + (cashup.Open20Rm * 20m)
        + (cashup.Open50Rm * 50m)
        + (cashup.Open100Rm * 100m));

    /// <summary>
    /// Whether the shift is open: it has an opening float and no close date yet.
    /// </summary>
    public static bool IsOpen(PosCashup? cashup)
        => cashup is not null
            && cashup.OpenAmountCash > 0m
            && string.IsNullOrWhiteSpace(cashup.CloseDate);

    /// <summary>
    /// Whether this day's snapshot has been opened: it has an opening float, or the
    /// branch is cashless and so can never record one.
    /// </summary>
    public static bool IsOpened([NotNullWhen(true)] PosCashup? cashup, bool cashless)
        => cashup is not null && (cashup.OpenAmountCash > 0m || cashless);

    public async Task<PosCashup> OpenAsync(PosCashup cashup, string accessToken, CancellationToken cancellationToken = default)
    {
        // The float is always recomputed from the denomination counts, overwriting any value
        // passed in.
        cashup.OpenAmountCash = SumOpenAmount(cashup);
        if (string.IsNullOrWhiteSpace(cashup.OpenDate))
        {
            cashup.OpenDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        // Reopening clears any earlier close date, so IsOpen sees the shift as open again.
        cashup.CloseDate = "";

        // The day is marked as owed a push before the PUT, and the mark clears only when
        // the PUT succeeds, so a failed push stays in place to be replayed later.
        if (cashup.Id <= 0)
        {
            await _sales.AddCashupAsync(cashup, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _sales.UpdateCashupAsync(cashup, cancellationToken).ConfigureAwait(false);
        }
        // Mark comes after the local save and before the PUT. A crash or failed PUT therefore
        // leaves the day owed, to be replayed. A null mark (invalid day) makes Clear a no-op.
        var pending = _sales.CashupResend.Mark(cashup.Day);
        if (await _transport.PutCashupAsync(cashup, accessToken, cancellationToken).ConfigureAwait(false))
        {
            _sales.CashupResend.Clear(pending);
        }
        // Opening a day sets the marker to this day, not closed.
        ClearClosedBusiness(cashup.Day);
        return cashup;
    }

    public async Task<PosCashup> CloseAsync(PosCashup cashup, string accessToken, CancellationToken cancellationToken = default)
    {
        cashup.CloseDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // Fill in the closing figures only when the cashier did not record them.
        if (cashup.ClosedAmountCash <= 0m)
        {
            // Falls back to cash sales plus float when no close cash is recorded, so a zero or
            // negative entry counts as unrecorded.
            cashup.ClosedAmountCash = cashup.AmountCash + cashup.OpenAmountCash;
        }
        if (cashup.ClosedAmountCard <= 0m)
        {
            cashup.ClosedAmountCard = cashup.AmountCard;
        }
        // E-cash is always added from the sales figure; it has no cashier-entered override.
        cashup.ClosedAmountTotal = Money.Round2(cashup.ClosedAmountCash + cashup.ClosedAmountCard + cashup.AmountECash);
        cashup.ClosedAmountDue = cashup.AmountTotal;

        await _sales.UpdateCashupAsync(cashup, cancellationToken).ConfigureAwait(false);
        var pending = _sales.CashupResend.Mark(cashup.Day);
        if (await _transport.PutCashupAsync(cashup, accessToken, cancellationToken).ConfigureAwait(false))
        {
            _sales.CashupResend.Clear(pending);
        }
        // The deadline post runs whether or not the PUT succeeded; the closed marker is written
        // after it.
        await _transport.PostDeadlineAsync(cashup.Day, accessToken, cancellationToken).ConfigureAwait(false);
        SaveClosedBusiness(cashup.Day);
        return cashup;
    }

    /// <summary>Whether the marker says this day's business was closed. False when unreadable.</summary>
    public static bool IsBusinessClosed(string day)
    {
        var path = ClosedBusinessPath;
        if (!File.Exists(path))
        {
            return false;
        }
        try
        {
            var state = JsonSerializer.Deserialize<ClosedBusinessState>(File.ReadAllText(path), JsonOptions.Default);
            // The marker holds one day only, so a marker for another day reads as not closed.
            return state != null && state.Day == day && state.Closed;
        }
        catch
        {
            return false;
        }
    }

    public static void SaveClosedBusiness(string day)
    {
        AppPaths.EnsureDirectory();
        Directory.CreateDirectory(Path.GetDirectoryName(ClosedBusinessPath) ?? AppPaths.DirectoryPath);
        var json = JsonSerializer.Serialize(new ClosedBusinessState { Day = day, Closed = true }, JsonOptions.Default);
        File.WriteAllText(ClosedBusinessPath, json);
    }

    public static void ClearClosedBusiness(string day)
    {
        AppPaths.EnsureDirectory();
        Directory.CreateDirectory(Path.GetDirectoryName(ClosedBusinessPath) ?? AppPaths.DirectoryPath);
        var json = JsonSerializer.Serialize(new ClosedBusinessState { Day = day, Closed = false }, JsonOptions.Default);
        File.WriteAllText(ClosedBusinessPath, json);
    }

    private sealed class ClosedBusinessState
    {
        public bool Closed { get; set; }
        public string Day { get; set; } = "";
    }
}

/// <summary>
/// One day a cashup save left owed a push, kept until a request for that day succeeds.
/// </summary>
/// <param name="Day">The <c>yyyy-MM-dd</c> business day whose snapshot still is owed.</param>
/// <param name="Rev">The attempt counter stamped when the day was marked.</param>
public sealed record CashupPending(string Day, long Rev);

/// <summary>
/// Which business days this client saved and has not yet pushed, kept in a JSON file
/// beside the database.
/// </summary>
/// <remarks>
/// One marker per day rather than one flag, each stamped with its attempt counter, so
/// only an exact match clears it.
/// </remarks>
public sealed class CashupResendStore
{
    public const string FileName = "cashup-resend.json";

    private static readonly object Gate = new();

    private readonly string _path;

    public CashupResendStore(string path)
    {
        _path = path;
    }

    /// <summary>The file this store reads and writes.</summary>
    public string FilePath => _path;

    /// <summary>The store in the database's directory, or the app directory when it has none.</summary>
    public static CashupResendStore ForDatabase(string databasePath)
    {
        var dir = Path.GetDirectoryName(databasePath);
        return new CashupResendStore(Path.Combine(string.IsNullOrEmpty(dir) ? AppPaths.DirectoryPath : dir, FileName));
    }

    public static bool IsDay(string day) => !string.IsNullOrWhiteSpace(day)
        && DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// Records that this day's snapshot must be pushed. Stamps the attempt with a fresh
    /// counter so a push that finishes after a later mark cannot clear that later mark.
    /// Null when the day is not valid or the file cannot be written.
    /// </summary>
    public CashupPending? Mark(string day)
    {
        if (!IsDay(day))
        {
            return null;
        }
        // Gate is static, so every store instance in the process shares one lock. A
        // load-modify-save cannot interleave even between instances pointing at the same file.
        lock (Gate)
        {
            try
            {
                var state = Load();
                // Seq only grows, so each mark gets a counter no earlier attempt holds.
                state.Seq += 1;
                state.Days[day] = state.Seq;
                Save(state);
                return new CashupPending(day, state.Seq);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[CASHUP] resend mark failed day={day}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Clears a day once its push got through — only when the file still holds this
    /// attempt. A later mark for the same day stays for the next replay.
    /// </summary>
    public bool Clear(CashupPending? pending)
    {
        if (pending is null || !IsDay(pending.Day) || pending.Rev <= 0)
        {
            return false;
        }
        lock (Gate)
        {
            try
            {
                var state = Load();
                // A missing day or a different counter means a newer mark or a replay owns it, so
                // it is left in place.
                if (!state.Days.TryGetValue(pending.Day, out var seq) || seq != pending.Rev)
                {
                    return false;
                }
                state.Days.Remove(pending.Day);
                Save(state);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[CASHUP] resend clear failed day={pending.Day}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>Snapshot of the days still owed a push, oldest day first.</summary>
    public IReadOnlyList<CashupPending> Read()
    {
        lock (Gate)
        {
            try
            {
                return Load().Days
                    .OrderBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => new CashupPending(x.Key, x.Value))
                    .ToList();
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[CASHUP] resend read failed: {ex.Message}");
                return [];
            }
        }
    }

    private State Load()
    {
        if (!File.Exists(_path))
        {
            return new State();
        }
        State? state;
        try
        {
            state = JsonSerializer.Deserialize<State>(File.ReadAllText(_path), JsonOptions.Default);
        }
        catch (JsonException)
        {
            // A torn file is treated as empty.
            state = null;
        }
        state ??= new State();
        // Entries with bad day keys or non-positive counters are dropped on load.
        state.Days = state.Days
            .Where(x => IsDay(x.Key) && x.Value > 0)
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        if (state.Days.Count > 0)
        {
            // Seq is raised to at least the highest stored counter, so a file with a lost or low
            // Seq cannot reissue a counter already in use.
            state.Seq = Math.Max(state.Seq, state.Days.Values.Max());
        }
        return state;
    }

    private void Save(State state)
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        var tmp = _path + ".tmp";
        // The file is written to a temp file and then moved over the target, so a crash mid-write
        // leaves the old file whole.
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions.Default));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>The last attempt counter and each owed day's attempt.</summary>
    private sealed class State
    {
        public long Seq { get; set; }
        public Dictionary<string, long> Days { get; set; }
            = new(StringComparer.Ordinal);
    }
}
