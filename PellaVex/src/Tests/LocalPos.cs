using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Tests;

/// <summary>
/// The POS's local data as App.OnStartup joins it, on a SQLite file of its own in the run's temp
/// folder, with the schema from the built-in copy rather than the net.
/// </summary>
public static class LocalPos
{
    public static async Task<(DatabaseService Db, PosLocalBootstrap Bootstrap)> StartAsync(
        SessionService session, RestApiService api, MenuResource menu)
    {
        var dbPath = Path.Combine(TestEnvironment.DataHome, "db_" + Guid.NewGuid().ToString("N"), "sytanor-db.db");
        var db = new DatabaseService(dbPath, null, null, allowRemoteDownload: false);
        var sales = new SaleRepository(db);
        var saleApi = new SaleApiService(api);
        var bootstrap = new PosLocalBootstrap(db, new LocalPosRepository(db), new MenuLocalSyncService(db),
            new TableDataService(new LayoutStoreService()), sales, new SaleSequenceService(),
            new UnsyncedSaleService(sales, saleApi), saleApi, session);
        await bootstrap.InitializeAsync(menu);
        return (db, bootstrap);
    }
}
