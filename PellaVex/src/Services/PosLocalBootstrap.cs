using PellaVex.Helpers;

namespace PellaVex.Services;

public sealed class PosLocalBootstrap
{
    private readonly DatabaseService _db;
    private readonly LocalPosRepository _local;
    private readonly MenuLocalSyncService _menuSync;
    private readonly TableDataService _tableData;
    private readonly SaleRepository _sales;
    private readonly SaleSequenceService _sequence;
    private readonly UnsyncedSaleService _unsynced;
    private readonly ISaleTransport _transport;
    private readonly SessionService _session;

    public TableFloorData FloorData { get; private set; } = new([], [], [], false);
    public IReadOnlyList<TableWithOrder> JoinedTables { get; private set; } = [];

    public PosLocalBootstrap(
        DatabaseService db,
        LocalPosRepository local,
        MenuLocalSyncService menuSync,
        TableDataService tableData,
        SaleRepository sales,
        SaleSequenceService sequence,
        UnsyncedSaleService unsynced,
        ISaleTransport transport,
        SessionService session)
    {
        _db = db;
        _local = local;
        _menuSync = menuSync;
        _tableData = tableData;
        _sales = sales;
        _sequence = sequence;
        _unsynced = unsynced;
        _transport = transport;
        _session = session;
    }

    public LocalPosRepository Local => _local;
    public SaleRepository Sales => _sales;
    public SaleSequenceService Sequence => _sequence;
    public UnsyncedSaleService Unsynced => _unsynced;
    public ISaleTransport Transport => _transport;

    public async Task InitializeAsync(PellaVex.Models.MenuResource? resource = null, CancellationToken cancellationToken = default)
    {
        await _db.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var seedTables = _tableData.TryLoadTablesFile();
        await _local.EnsureTablesSeededAsync(seedTables, cancellationToken).ConfigureAwait(false);
        // splitTable 복원 (app.js _syncSplitTablesFromDb 대응)
        await _local.EnsureSplitTablesAsync(cancellationToken).ConfigureAwait(false);
        await _local.LogRecoveryAsync(cancellationToken).ConfigureAwait(false);

        if (resource != null)
        {
            try { await _menuSync.SyncAsync(resource, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { AppLog.Warn($"[DB] Menu sync skipped: {ex.Message}"); }
        }

        var joined = await _local.GetTablesAsync(cancellationToken).ConfigureAwait(false);
        JoinedTables = joined;
        FloorData = _tableData.Compose(joined.Select(x => x.Table).ToList());
        var lastSale = await _sales.GetLastSequenceSaleAsync(cancellationToken).ConfigureAwait(false);
        _sequence.Seed(lastSale, resource?.LastSequenceSale ?? 0);
        UnsyncedCount = await _unsynced.TrySyncAsync(_session.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    public int UnsyncedCount { get; private set; }
}
