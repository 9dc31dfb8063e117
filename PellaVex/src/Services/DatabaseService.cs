/*
 * Owns the one SQLite connection for the cashier database and serializes access to it with a
 * single semaphore. InitializeAsync must run first. It creates or opens the file and seeds tables
 * from a JSON schema export when the core tables are missing. It then adds runtime tables, columns
 * and indexes that are safe to repeat, and stamps user_version. After that, callers reach the
 * connection only through ExecuteAsync or ExecuteInTransactionAsync, which take the lock, check
 * that the connection is open and pass it to a delegate. The schema JSON comes from an override
 * file, else a download, else the embedded fallback, in that order.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using PellaVex.Helpers;
using Microsoft.Data.Sqlite;

namespace PellaVex.Services;

/// <summary>
/// SQLite persistence — cashier SSOT.
/// </summary>
public sealed class DatabaseService : IDisposable
{
    public const int SchemaUserVersion = 1;

    /// <summary>
    /// Last-resort schema, parsed by JsonSqliteExport.Parse like a downloaded one. Each table lists
    /// column/value pairs, and the value text is spliced verbatim after the column name by
    /// CreateTableFromSchema. It carries no row data, so importing it only creates tables. Many
    /// columns that ApplyAndroidRuntimeSchema and ApplyDeveloperColumns add are already listed
    /// here, so those later calls do nothing on a database seeded from this text.
    /// </summary>
    private const string FallbackSchemaJson = """
        {
          "database": "sytanor-db",
          "version": 1,
          "encrypted": false,
          "mode": "full",
          "tables": [
            { "name": "tb_tables", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "name", "value": "TEXT NOT NULL" },
              { "column": "orderId", "value": "INTEGER DEFAULT 0" },
              { "column": "groupId", "value": "INTEGER DEFAULT 0" },
              { "column": "tabId", "value": "INTEGER DEFAULT 0" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "guestCount", "value": "INTEGER DEFAULT 0" },
              { "column": "adultCount", "value": "INTEGER DEFAULT 0" },
              { "column": "childCount", "value": "INTEGER DEFAULT 0" },
              { "column": "bookingTime", "value": "TEXT" },
              { "column": "displayName", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_categories", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "name", "value": "TEXT" },
              { "column": "attr", "value": "TEXT" },
              { "column": "market", "value": "TEXT" },
              { "column": "priority", "value": "INTEGER" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_customers", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "person_id", "value": "INTEGER DEFAULT 0" },
              { "column": "phone_number", "value": "TEXT" },
              { "column": "barcode", "value": "TEXT" },
              { "column": "first_name", "value": "TEXT" },
              { "column": "birth", "value": "TEXT" },
              { "column": "earn_point_rate", "value": "REAL DEFAULT 0" },
              { "column": "points", "value": "REAL DEFAULT 0" },
              { "column": "disValue", "value": "INTEGER DEFAULT 0" },
              { "column": "disType", "value": "TEXT" },
              { "column": "prepaid", "value": "INTEGER DEFAULT 0" },
              { "column": "grade", "value": "INTEGER DEFAULT 0" },
              { "column": "grade_expire", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_items", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY NOT NULL" },
              { "column": "name", "value": "TEXT" },
              { "column": "price", "value": "TEXT" },
              { "column": "image", "value": "TEXT" },
              { "column": "categoryId", "value": "INTEGER" },
              { "column": "options", "value": "TEXT" },
              { "column": "selections", "value": "TEXT" },
              { "column": "flavors", "value": "TEXT" },
              { "column": "desc", "value": "TEXT" },
              { "column": "addons", "value": "TEXT" },
              { "column": "barcode", "value": "TEXT" },
              { "column": "placeId", "value": "INTEGER" },
              { "column": "stock", "value": "INTEGER DEFAULT 1" },
              { "column": "displayType", "value": "INTEGER DEFAULT 0" },
              { "column": "individual", "value": "INTEGER DEFAULT 0" },
              { "column": "maxAddons", "value": "INTEGER DEFAULT 0" },
              { "column": "deleted", "value": "INTEGER DEFAULT 0" },
              { "column": "priority", "value": "INTEGER DEFAULT 0" },
              { "column": "best", "value": "INTEGER DEFAULT 0" },
              { "column": "quantity", "value": "INTEGER DEFAULT 0" },
              { "column": "timeLimit", "value": "TEXT" },
              { "column": "visible_online_menu", "value": "INTEGER DEFAULT 1" },
              { "column": "units", "value": "TEXT" },
              { "column": "reduce", "value": "INTEGER DEFAULT 0" },
              { "column": "reduceItems", "value": "TEXT" },
              { "column": "sst", "value": "INTEGER DEFAULT 0" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_sales", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "sale_id", "value": "INTEGER DEFAULT 0" },
              { "column": "orderId", "value": "INTEGER" },
              { "column": "dailyId", "value": "INTEGER DEFAULT 0" },
              { "column": "amountDue", "value": "TEXT" },
              { "column": "amountDis", "value": "TEXT" },
              { "column": "amountTendered", "value": "TEXT" },
              { "column": "amountSubtotal", "value": "TEXT" },
              { "column": "amountTax", "value": "TEXT" },
              { "column": "amountServiceCharge", "value": "TEXT" },
              { "column": "changeDue", "value": "TEXT" },
              { "column": "extraCharge", "value": "INTEGER DEFAULT 0" },
              { "column": "items", "value": "TEXT" },
              { "column": "discountData", "value": "TEXT" },
              { "column": "type", "value": "TEXT" },
              { "column": "serviceType", "value": "TEXT" },
              { "column": "created", "value": "TEXT" },
              { "column": "synced", "value": "INTEGER" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "disBarcode", "value": "TEXT" },
              { "column": "details", "value": "TEXT" },
              { "column": "refName", "value": "TEXT" },
              { "column": "sellerPersonId", "value": "INTEGER DEFAULT 0" },
              { "column": "party_size", "value": "INTEGER DEFAULT 0" },
              { "column": "sequence", "value": "INTEGER DEFAULT 0" },
              { "column": "signReceipt", "value": "TEXT" },
              { "column": "seniorInfo", "value": "TEXT" },
              { "column": "zeroRated", "value": "INTEGER DEFAULT 0" },
              { "column": "taxData", "value": "TEXT" },
              { "column": "transactionId", "value": "TEXT" },
              { "column": "amountVoucher", "value": "TEXT" },
              { "column": "einvoiceNumber", "value": "TEXT" },
              { "column": "einvoiceUuid", "value": "TEXT" },
              { "column": "einvoiceQr", "value": "TEXT" },
              { "column": "einvoiceRequested", "value": "INTEGER DEFAULT 0" },
              { "column": "einvoiceSubmitted", "value": "INTEGER DEFAULT 0" },
              { "column": "einvoiceSubmittedAt", "value": "TEXT" },
              { "column": "einvoiceFailReason", "value": "TEXT" },
              { "column": "roundedDue", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_takeouts", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "name", "value": "TEXT NOT NULL" },
              { "column": "orderId", "value": "INTEGER DEFAULT 0" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_deliveries", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "name", "value": "TEXT NOT NULL" },
              { "column": "orderId", "value": "INTEGER DEFAULT 0" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "deliveryType", "value": "TEXT DEFAULT 'inhouse'" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_online_pre_orders", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "name", "value": "TEXT NOT NULL" },
              { "column": "orderId", "value": "INTEGER DEFAULT 0" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "customerName", "value": "TEXT" },
              { "column": "customerPhone", "value": "TEXT" },
              { "column": "customerAddress", "value": "TEXT" },
              { "column": "memo", "value": "TEXT" },
              { "column": "payment", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_online_paid_orders", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "name", "value": "TEXT NOT NULL" },
              { "column": "orderId", "value": "INTEGER DEFAULT 0" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "customerName", "value": "TEXT" },
              { "column": "customerPhone", "value": "TEXT" },
              { "column": "customerAddress", "value": "TEXT" },
              { "column": "memo", "value": "TEXT" },
              { "column": "payment", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_orders", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "dailyId", "value": "INTEGER DEFAULT 0" },
              { "column": "items", "value": "TEXT" },
              { "column": "amountDis", "value": "TEXT" },
              { "column": "amountDue", "value": "TEXT" },
              { "column": "amountDueGroup", "value": "TEXT" },
              { "column": "amountSubtotal", "value": "TEXT" },
              { "column": "amountTax", "value": "TEXT" },
              { "column": "amountServiceCharge", "value": "TEXT" },
              { "column": "disValue", "value": "TEXT" },
              { "column": "disType", "value": "TEXT" },
              { "column": "disBarcode", "value": "TEXT" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "created", "value": "TEXT" },
              { "column": "discountData", "value": "TEXT" },
              { "column": "takeout", "value": "INTEGER DEFAULT 0" },
              { "column": "delivery", "value": "INTEGER DEFAULT 0" },
              { "column": "extraCharge", "value": "INTEGER DEFAULT 0" },
              { "column": "groupId", "value": "INTEGER DEFAULT 0" },
              { "column": "lastOrderItemLine", "value": "INTEGER DEFAULT 0" },
              { "column": "hasServiceCharge", "value": "INTEGER DEFAULT 0" },
              { "column": "signReceipt", "value": "TEXT" },
              { "column": "seniorInfo", "value": "TEXT" },
              { "column": "zeroRated", "value": "INTEGER DEFAULT 0" },
              { "column": "party_size", "value": "INTEGER DEFAULT 0" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_cashup", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "cashup_id", "value": "INTEGER" },
              { "column": "day", "value": "TEXT" },
              { "column": "open_date", "value": "TEXT" },
              { "column": "close_date", "value": "TEXT" },
              { "column": "open_amount_cash", "value": "TEXT" },
              { "column": "open_5cent", "value": "INTEGER DEFAULT 0" },
              { "column": "open_10cent", "value": "INTEGER DEFAULT 0" },
              { "column": "open_20cent", "value": "INTEGER DEFAULT 0" },
              { "column": "open_50cent", "value": "INTEGER DEFAULT 0" },
              { "column": "open_1rm", "value": "INTEGER DEFAULT 0" },
              { "column": "open_5rm", "value": "INTEGER DEFAULT 0" },
              { "column": "open_10rm", "value": "INTEGER DEFAULT 0" },
              { "column": "open_20rm", "value": "INTEGER DEFAULT 0" },
              { "column": "open_50rm", "value": "INTEGER DEFAULT 0" },
              { "column": "open_100rm", "value": "INTEGER DEFAULT 0" },
              { "column": "transfer_amount_cash", "value": "TEXT" },
              { "column": "amount_cash", "value": "TEXT" },
              { "column": "amount_card", "value": "TEXT" },
              { "column": "amount_voucher", "value": "TEXT" },
              { "column": "amount_total", "value": "TEXT" },
              { "column": "count_cash", "value": "INTEGER" },
              { "column": "count_card", "value": "INTEGER" },
              { "column": "count_voucher", "value": "INTEGER" },
              { "column": "count_total", "value": "INTEGER" },
              { "column": "count_transfer", "value": "INTEGER" },
              { "column": "closed_amount_cash", "value": "TEXT" },
              { "column": "closed_amount_card", "value": "TEXT" },
              { "column": "closed_amount_total", "value": "TEXT" },
              { "column": "closed_amount_due", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_pre_orders", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "orderId", "value": "INTEGER DEFAULT 0" },
              { "column": "name", "value": "TEXT" },
              { "column": "status", "value": "INTEGER DEFAULT 0" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_staff", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "person_id", "value": "INTEGER" },
              { "column": "first_name", "value": "TEXT" },
              { "column": "in_time", "value": "TEXT" },
              { "column": "out_time", "value": "TEXT" },
              { "column": "break_in_time", "value": "TEXT" },
              { "column": "break_out_time", "value": "TEXT" },
              { "column": "phone_number", "value": "TEXT" },
              { "column": "salary", "value": "REAL DEFAULT 0" },
              { "column": "ot_mode", "value": "TEXT DEFAULT '7H5'" },
              { "column": "ot_pay_disabled", "value": "INTEGER DEFAULT 0" },
              { "column": "begin_time", "value": "TEXT DEFAULT ''" },
              { "column": "end_time", "value": "TEXT DEFAULT ''" },
              { "column": "break_hour", "value": "INTEGER DEFAULT 1" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_table_tab", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "name", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_errors", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "error", "value": "TEXT" },
              { "column": "created", "value": "TEXT" },
              { "column": "read", "value": "INTEGER DEFAULT 0" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]},
            { "name": "tb_oxpay_transactions", "schema": [
              { "column": "id", "value": "INTEGER PRIMARY KEY AUTOINCREMENT" },
              { "column": "accountType", "value": "TEXT" },
              { "column": "appType", "value": "TEXT" },
              { "column": "platform", "value": "TEXT" },
              { "column": "transType", "value": "TEXT" },
              { "column": "transactionType", "value": "INTEGER" },
              { "column": "orderId", "value": "TEXT" },
              { "column": "oriOrderId", "value": "TEXT" },
              { "column": "referenceNum", "value": "TEXT" },
              { "column": "amount", "value": "INTEGER" },
              { "column": "transDate", "value": "TEXT" },
              { "column": "transTime", "value": "TEXT" },
              { "column": "last_modified", "value": "INTEGER DEFAULT (strftime('%s', 'now'))" }
            ]}
          ]
        }
        """;

    /// <summary>
    /// Fixed at construction; OpenConnection uses it as the SQLite data source.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// May hold null when no client was passed in; LoadSchemaJsonAsync then builds its own client
    /// at download time.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Path to a local schema file. It is used only when it is non-blank and the file exists;
    /// otherwise loading moves on to the download without any message.
    /// </summary>
    private readonly string? _schemaJsonOverride;
    /// <summary>
    /// When false, the download step is skipped entirely and a missing override goes straight to
    /// the embedded fallback.
    /// </summary>
    private readonly bool _allowRemoteDownload;
    /// <summary>
    /// The single long-lived connection shared by every caller. OpenConnection replaces it, Dispose
    /// nulls it, and IsReady and EnsureOpen both judge readiness by its state.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Admits one holder at a time and is not reentrant. A delegate run under ExecuteAsync or
    /// ExecuteInTransactionAsync must not call either of them, or InitializeAsync, on the same
    /// instance, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>Tables applied from the last db2024.json import.</summary>
    public IReadOnlyList<string> ImportedTableNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Only stores settings and opens nothing. Until InitializeAsync completes, members that call
    /// EnsureOpen throw InvalidOperationException.
    /// </summary>
    public DatabaseService(string? databasePath = null, HttpClient? http = null, string? schemaJsonOverride = null,
        bool allowRemoteDownload = true)
    {
        // A null path selects the application's standard database file from AppPaths.
        _databasePath = databasePath ?? AppPaths.DatabaseFile;
        // The null-forgiving operator only silences the compiler; a null argument is stored as
        // null.
        _http = http!;
        _schemaJsonOverride = schemaJsonOverride;
        _allowRemoteDownload = allowRemoteDownload;
    }

    public string DatabasePath => _databasePath;
    /// <summary>
    /// False before initialization, after Dispose, and whenever the connection exists but is not in
    /// the Open state.
    /// </summary>
    public bool IsReady => _connection is { State: System.Data.ConnectionState.Open };

    /// <summary>
    /// Runs the whole startup sequence under _lock, so no ExecuteAsync work can interleave with
    /// half-built schema. Each step is written to be repeatable, so calling it again on an existing
    /// file re-applies the runtime schema without harm.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The data directory is also the fallback parent when the database path yields no
            // directory name, for example a root path.
            AppPaths.EnsureDirectory();
            var dir = Path.GetDirectoryName(_databasePath) ?? AppPaths.DataDirectory;
            Directory.CreateDirectory(dir);

            // Captured before OpenConnection because ReadWriteCreate mode creates the file on
            // open, so a check made afterwards would always find it.
            var fileExists = File.Exists(_databasePath);
            OpenConnection();

            // Seeding runs for a brand-new file or when either tb_tables or tb_orders is absent. A
            // file that has both but lacks, say, tb_items skips the import. tb_items then stays
            // missing, and TryAddColumn calls for it are skipped silently.
            if (!fileExists || !HasCoreTables())
            {
                // Can return a downloaded document; a malformed one makes ImportFromJson throw,
                // and that exception leaves InitializeAsync.
                var json = await LoadSchemaJsonAsync(cancellationToken).ConfigureAwait(false);
                ImportFromJson(json);
                AppLog.Info($"[DB] Imported sytanor-db from db2024.json tables={ImportedTableNames.Count}");
            }

            // Must come after the import, because TryAddColumn only alters tables that already
            // exist. Order between the two Apply calls does not matter, since they touch different
            // tables.
            ApplyAndroidRuntimeSchema();
            ApplyWindowsSchema();
            // Stamped on every start, including starts where nothing was imported.
            SetUserVersion(SchemaUserVersion);
            AppLog.Info($"[DB] Ready path={_databasePath} user_version={GetUserVersion()}");
        }
        finally
        {
            // Released in finally, so a failed download parse or SQL error still frees the lock
            // for later callers.
            _lock.Release();
        }
    }

    /// <summary>
    /// Runs the delegate synchronously on the shared connection while holding _lock and returns its
    /// result. Exceptions from the delegate propagate to the caller after the lock is released. The
    /// connection must not be kept or used after the delegate returns, because another caller may
    /// then hold the lock.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(Func<SqliteConnection, T> work, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Throws when InitializeAsync has not run or Dispose has been called, before the
            // delegate sees a null connection.
            EnsureOpen();
            return work(_connection!);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Adapts a void delegate to the generic overload. The 0 it returns is a placeholder that is
    /// discarded.
    /// </summary>
    public async Task ExecuteAsync(Action<SqliteConnection> work, CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(conn =>
        {
            work(conn);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Run multiple writes under one serialized connection lock (checkout, splits, etc.).</summary>
    public async Task<T> ExecuteInTransactionAsync<T>(
        Func<SqliteConnection, SqliteTransaction, T> work,
        CancellationToken cancellationToken = default)
    {
        // Same lock as ExecuteAsync, so a transaction never overlaps plain calls on the shared
        // connection.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureOpen();
            // Microsoft.Data.Sqlite expects commands created inside the delegate to have their
            // Transaction set to tx while it is pending. That is why the delegate receives tx
            // alongside the connection.
            using var tx = _connection!.BeginTransaction();
            try
            {
                // The whole delegate runs inside one transaction. Example: writing a sale and
                // clearing its order both commit together, or neither does.
                var result = work(_connection, tx);
                tx.Commit();
                return result;
            }
            catch
            {
                // Any exception undoes every write made so far. The bare throw then rethrows the
                // original exception with its stack intact.
                tx.Rollback();
                throw;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public int GetUserVersion()
    {
        EnsureOpen();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "PRAGMA user_version";
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// After this, IsReady is false and EnsureOpen throws. An ObjectDisposedException from the
    /// semaphore is swallowed so that Dispose itself ends without throwing.
    /// </summary>
    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
        try
        {
            _lock.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Disposes any earlier connection before replacing it. ReadWriteCreate creates the file when
    /// it is absent, and shared cache mode is set on the connection string.
    /// </summary>
    private void OpenConnection()
    {
        _connection?.Dispose();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();
        using var cmd = _connection.CreateCommand();
        // foreign_keys is a per-connection setting, so it has to be set on every open. WAL journal
        // mode persists in the database file and lets readers proceed while a write is in
        // progress. Both statements run in one call.
        cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
        cmd.ExecuteNonQuery();
    }

    private void EnsureOpen()
    {
        if (_connection is null || _connection.State != System.Data.ConnectionState.Open)
            throw new InvalidOperationException("SQLite is not initialized.");
    }

    /// <summary>
    /// Only these two tables decide whether seeding is needed; no other table is checked.
    /// </summary>
    private bool HasCoreTables() => TableExists("tb_tables") && TableExists("tb_orders");

    /// <summary>
    /// Looks the name up in sqlite_master with a bound parameter and returns true when any row
    /// matches. Like the other public helpers it requires an open connection.
    /// </summary>
    public bool TableExists(string tableName)
    {
        EnsureOpen();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name LIMIT 1";
        cmd.Parameters.AddWithValue("@name", tableName);
        return cmd.ExecuteScalar() is not null;
    }

    private async Task<string> LoadSchemaJsonAsync(CancellationToken cancellationToken)
    {
        // An override path that is blank or points at a missing file is skipped without an error.
        if (!string.IsNullOrWhiteSpace(_schemaJsonOverride) && File.Exists(_schemaJsonOverride))
            return await File.ReadAllTextAsync(_schemaJsonOverride, cancellationToken).ConfigureAwait(false);

        if (_allowRemoteDownload)
        {
            try
            {
                // A client is created here only when none was injected, using the shared default
                // timeout.
                var http = _http ?? new HttpClient { Timeout = ApiConstants.DefaultTimeout };
                const string url = "https://downloads.example/upload/db2024.json";
                AppLog.Info($"[DB] Downloading {url}");
                // The response body is returned unchanged; it is parsed only later, in
                // ImportFromJson.
                return await http.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Every exception is caught here, including timeouts and cancellation through the
                // token. Any of them leads to the embedded schema rather than a failed
                // initialization.
                AppLog.Warn($"[DB] db2024.json download failed: {ex.Message}. Using embedded fallback schema.");
            }
        }

        return FallbackSchemaJson;
    }

    /// <summary>
    /// For each table entry, creates the table, inserts any listed rows, then records the name.
    /// ImportedTableNames ends up listing only tables that had both a name and at least one column.
    /// </summary>
    private void ImportFromJson(string json)
    {
        var export = JsonSqliteExport.Parse(json);
        var imported = new List<string>();
        foreach (var table in export.Tables)
        {
            // Entries with no name or an empty column list are skipped entirely: no table is
            // created and the name is not recorded.
            if (string.IsNullOrWhiteSpace(table.Name) || table.Schema.Count == 0)
                continue;

            // Creation uses IF NOT EXISTS, so an existing table keeps its columns as they are.
            // Rows are still inserted into it afterwards.
            CreateTableFromSchema(table);
            InsertValues(table);
            imported.Add(table.Name);
        }

        ImportedTableNames = imported;
    }

    /// <summary>
    /// Joins each column as name followed by its definition text. Example: id with INTEGER PRIMARY
    /// KEY AUTOINCREMENT and name with TEXT gives CREATE TABLE IF NOT EXISTS tb_table_tab (id
    /// INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, …).
    /// </summary>
    private void CreateTableFromSchema(JsonSqliteTable table)
    {
        var columns = string.Join(", ", table.Schema.Select(c => $"{c.Column} {c.Value}"));
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {table.Name} ({columns})";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Rows are positional JSON arrays whose cells line up with the schema's column order. The
    /// column list and parameter names are built once per table and reused for every row.
    /// </summary>
    private void InsertValues(JsonSqliteTable table)
    {
        // A missing, non-array or empty values entry means the table is created but left empty.
        if (table.Values.ValueKind != JsonValueKind.Array || table.Values.GetArrayLength() == 0)
            return;

        var columns = table.Schema.Select(c => c.Column).ToList();
        // Placeholders follow column order. Three columns give @p0, @p1, @p2, matching colList
        // item by item.
        var paramNames = string.Join(", ", columns.Select((_, i) => $"@p{i}"));
        var colList = string.Join(", ", columns);

        // Each row gets its own command, and no transaction is opened here, so rows already
        // inserted stay if a later row fails.
        foreach (var row in table.Values.EnumerateArray())
        {
            // Rows that are not arrays are skipped; the remaining rows are still inserted.
            if (row.ValueKind != JsonValueKind.Array)
                continue;
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = $"INSERT INTO {table.Name} ({colList}) VALUES ({paramNames})";
            var i = 0;
            // The i-th cell binds to @p{i}, so cell order must match the order of the schema
            // columns.
            foreach (var cell in row.EnumerateArray())
            {
                cmd.Parameters.AddWithValue($"@p{i}", JsonCell(cell));
                i++;
            }

            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Converts a JSON cell into a value SQLite can bind. JSON null becomes DBNull, numbers that
    /// fit a 64-bit integer become long (12 becomes 12L), and other numbers become double (12.5).
    /// true and false become 1 and 0. Strings become their text, and objects or arrays become their
    /// raw JSON text.
    /// </summary>
    private static object JsonCell(JsonElement cell) =>
        cell.ValueKind switch
        {
            JsonValueKind.Null => DBNull.Value,
            JsonValueKind.Number when cell.TryGetInt64(out var l) => l,
            JsonValueKind.Number when cell.TryGetDouble(out var d) => d,
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => cell.ToString()
        };

    /// <summary>Runtime tables/columns added after last db2024.json seed.</summary>
    private void ApplyAndroidRuntimeSchema()
    {
        // Runs on every start after any import. Every statement uses IF NOT EXISTS, so repeating
        // it changes nothing. The UNIQUE constraint on person_id and start_day allows one schedule
        // row per person per start day; a second plain INSERT for the same pair fails.
        ExecuteRaw("""
            CREATE TABLE IF NOT EXISTS tb_staff_schedule (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              person_id INTEGER NOT NULL,
              start_day TEXT NOT NULL DEFAULT '',
              schedules TEXT NOT NULL DEFAULT '',
              rates TEXT NOT NULL DEFAULT '',
              last_modified INTEGER DEFAULT (strftime('%s','now')),
              UNIQUE(person_id, start_day)
            );
            """);
        // Index for lookups by person_id alone. The next index covers person_id together with
        // start_day.
        ExecuteRaw(
            "CREATE INDEX IF NOT EXISTS idx_staff_schedule_person ON tb_staff_schedule(person_id);");
        ExecuteRaw(
            "CREATE INDEX IF NOT EXISTS idx_staff_schedule_person_day ON tb_staff_schedule(person_id, start_day);");
        // Queue table with a text status defaulting to pending and a try_count starting at 0.
        // sent_at has no default, so it stays null until set.
        ExecuteRaw("""
            CREATE TABLE IF NOT EXISTS tb_staff_attend_queue (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              event_id TEXT NOT NULL,
              person_id INTEGER NOT NULL,
              day TEXT NOT NULL,
              field TEXT NOT NULL,
              time TEXT NOT NULL,
              payload TEXT DEFAULT '',
              status TEXT DEFAULT 'pending',
              try_count INTEGER DEFAULT 0,
              last_error TEXT DEFAULT '',
              created_at INTEGER DEFAULT (strftime('%s','now')),
              sent_at INTEGER
            );
            """);
        ExecuteRaw(
            "CREATE INDEX IF NOT EXISTS idx_staff_attend_queue_status ON tb_staff_attend_queue(status);");
        ExecuteRaw(
            "CREATE INDEX IF NOT EXISTS idx_staff_attend_queue_person_day ON tb_staff_attend_queue(person_id, day);");
        // Unique on event_id, so queuing the same event twice fails with a constraint error.
        ExecuteRaw(
            "CREATE UNIQUE INDEX IF NOT EXISTS idx_staff_attend_queue_event_id ON tb_staff_attend_queue(event_id);");
        // Created here, before the TryAddColumn calls for its contactName and phone columns below.
        // On a fresh file those two columns are therefore added right after creation in the same
        // run.
        ExecuteRaw("""
            CREATE TABLE IF NOT EXISTS tb_outstanding (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              name TEXT NOT NULL DEFAULT '',
              orderId INTEGER DEFAULT 0,
              status INTEGER DEFAULT 0,
              sourceTableId INTEGER DEFAULT 0,
              sourceTableName TEXT DEFAULT '',
              storedAt TEXT DEFAULT '',
              last_modified INTEGER DEFAULT (strftime('%s','now'))
            );
            """);
        ExecuteRaw(
            "CREATE INDEX IF NOT EXISTS idx_tb_outstanding_status ON tb_outstanding(status);");
        ExecuteRaw(
            "CREATE INDEX IF NOT EXISTS idx_tb_outstanding_orderId ON tb_outstanding(orderId);");

        // Each call alters a table only when the table exists and the column is missing. On a
        // fallback-seeded file tb_tables already has tabId and displayName, so only textColor and
        // the split columns are actually added.
        TryAddColumn("tb_tables", "tabId", "ALTER TABLE tb_tables ADD COLUMN tabId INTEGER DEFAULT 0");
        TryAddColumn("tb_tables", "displayName", "ALTER TABLE tb_tables ADD COLUMN displayName TEXT");
        TryAddColumn("tb_tables", "textColor", "ALTER TABLE tb_tables ADD COLUMN textColor TEXT DEFAULT ''");
        TryAddColumn("tb_tables", "split", "ALTER TABLE tb_tables ADD COLUMN split INTEGER DEFAULT 0");
        TryAddColumn("tb_tables", "splitFromTable", "ALTER TABLE tb_tables ADD COLUMN splitFromTable INTEGER DEFAULT 0");
        TryAddColumn("tb_tables", "splitFromOrder", "ALTER TABLE tb_tables ADD COLUMN splitFromOrder INTEGER DEFAULT 0");
        TryAddColumn("tb_tables", "splitFromName", "ALTER TABLE tb_tables ADD COLUMN splitFromName TEXT DEFAULT ''");

        // Every one of these tb_orders columns is already in the fallback schema. They are added
        // only to files whose tables came from another schema source.
        TryAddColumn("tb_orders", "amountSubtotal", "ALTER TABLE tb_orders ADD COLUMN amountSubtotal TEXT");
        TryAddColumn("tb_orders", "amountTax", "ALTER TABLE tb_orders ADD COLUMN amountTax TEXT");
        TryAddColumn("tb_orders", "amountServiceCharge", "ALTER TABLE tb_orders ADD COLUMN amountServiceCharge TEXT");
        TryAddColumn("tb_orders", "lastOrderItemLine", "ALTER TABLE tb_orders ADD COLUMN lastOrderItemLine INTEGER DEFAULT 0");
        TryAddColumn("tb_orders", "hasServiceCharge", "ALTER TABLE tb_orders ADD COLUMN hasServiceCharge INTEGER DEFAULT 0");
        TryAddColumn("tb_orders", "signReceipt", "ALTER TABLE tb_orders ADD COLUMN signReceipt TEXT");
        TryAddColumn("tb_orders", "seniorInfo", "ALTER TABLE tb_orders ADD COLUMN seniorInfo TEXT");
        TryAddColumn("tb_orders", "zeroRated", "ALTER TABLE tb_orders ADD COLUMN zeroRated INTEGER DEFAULT 0");
        TryAddColumn("tb_orders", "party_size", "ALTER TABLE tb_orders ADD COLUMN party_size INTEGER DEFAULT 0");

        // Existing rows get the stated defaults: visible_pos_menu reads 1, and channel reads 'R'
        // on tb_categories.
        TryAddColumn("tb_items", "name_kr", "ALTER TABLE tb_items ADD COLUMN name_kr TEXT");
        TryAddColumn("tb_items", "name_cn", "ALTER TABLE tb_items ADD COLUMN name_cn TEXT");
        TryAddColumn("tb_items", "visible_pos_menu", "ALTER TABLE tb_items ADD COLUMN visible_pos_menu INTEGER DEFAULT 1");
        TryAddColumn("tb_categories", "visible_pos_menu", "ALTER TABLE tb_categories ADD COLUMN visible_pos_menu INTEGER DEFAULT 1");
        TryAddColumn("tb_categories", "channel", "ALTER TABLE tb_categories ADD COLUMN channel TEXT DEFAULT 'R'");

        // Existing delivery and takeout rows read an empty externalOrderId and an orderSn of 0.
        TryAddColumn("tb_deliveries", "externalOrderId", "ALTER TABLE tb_deliveries ADD COLUMN externalOrderId TEXT DEFAULT ''");
        TryAddColumn("tb_deliveries", "orderSn", "ALTER TABLE tb_deliveries ADD COLUMN orderSn INTEGER DEFAULT 0");
        TryAddColumn("tb_takeouts", "externalOrderId", "ALTER TABLE tb_takeouts ADD COLUMN externalOrderId TEXT DEFAULT ''");
        TryAddColumn("tb_takeouts", "orderSn", "ALTER TABLE tb_takeouts ADD COLUMN orderSn INTEGER DEFAULT 0");
        TryAddColumn("tb_takeouts", "phone", "ALTER TABLE tb_takeouts ADD COLUMN phone TEXT DEFAULT ''");
        TryAddColumn("tb_online_pre_orders", "orderSn", "ALTER TABLE tb_online_pre_orders ADD COLUMN orderSn INTEGER DEFAULT 0");

        TryAddColumn("tb_outstanding", "contactName", "ALTER TABLE tb_outstanding ADD COLUMN contactName TEXT DEFAULT ''");
        TryAddColumn("tb_outstanding", "phone", "ALTER TABLE tb_outstanding ADD COLUMN phone TEXT DEFAULT ''");

        // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is given. Existing
        // sales rows therefore read an empty voucherLabel.
        TryAddColumn("tb_sales", "voucherLabel", "ALTER TABLE tb_sales ADD COLUMN voucherLabel TEXT NOT NULL DEFAULT ''");

        // Receipt banner custom line (nullable TEXT, idempotent).
        TryAddColumn("tb_sales", "receiptBannerText", "ALTER TABLE tb_sales ADD COLUMN receiptBannerText TEXT DEFAULT ''");

        // Shared with the public EnsureDeveloperColumns, so both paths add the same columns.
        ApplyDeveloperColumns();
        try
        {
            // SQLite refuses to build a unique index when tb_tables already holds duplicate names,
            // or when the table does not exist. Either failure is logged, and initialization
            // continues without the index.
            ExecuteRaw("CREATE UNIQUE INDEX IF NOT EXISTS idx_tb_tables_name_unique ON tb_tables(name);");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[schema] idx_tb_tables_name_unique failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Held-sale rows default to an empty created value, a total of '0' stored as text and an empty
    /// JSON object as payload.
    /// </summary>
    private void ApplyWindowsSchema()
    {
        ExecuteRaw("""
                   CREATE TABLE IF NOT EXISTS tb_held_sales (
                     id INTEGER PRIMARY KEY AUTOINCREMENT,
                     created TEXT NOT NULL DEFAULT '',
                     item_count INTEGER DEFAULT 0,
                     total TEXT DEFAULT '0',
                     payload TEXT NOT NULL DEFAULT '{}'
                   );
                   """);
    }

    /// <summary>Developer-only receipt columns.</summary>
    public void EnsureDeveloperColumns()
    {
        // Throws before any ALTER when the service is not initialized. Unlike InitializeAsync,
        // this path does not take _lock.
        EnsureOpen();
        ApplyDeveloperColumns();
    }

    /// <summary>
    /// All six columns already exist in a fallback-seeded database, so there these calls do
    /// nothing. On other files, each one is added only when its table exists.
    /// </summary>
    private void ApplyDeveloperColumns()
    {
        TryAddColumn("tb_sales", "einvoiceNumber", "ALTER TABLE tb_sales ADD COLUMN einvoiceNumber TEXT");
        TryAddColumn("tb_sales", "einvoiceUuid", "ALTER TABLE tb_sales ADD COLUMN einvoiceUuid TEXT");
        TryAddColumn("tb_sales", "einvoiceQr", "ALTER TABLE tb_sales ADD COLUMN einvoiceQr TEXT");
        TryAddColumn("tb_sales", "amountVoucher", "ALTER TABLE tb_sales ADD COLUMN amountVoucher TEXT");
        TryAddColumn("tb_cashup", "amount_voucher", "ALTER TABLE tb_cashup ADD COLUMN amount_voucher TEXT");
        TryAddColumn("tb_cashup", "count_voucher", "ALTER TABLE tb_cashup ADD COLUMN count_voucher INTEGER DEFAULT 0");
    }

    /// <summary>
    /// A missing table is skipped silently rather than raising an error. The column name passed in
    /// must be the one alterSql adds; otherwise the existence check would not see it on the next
    /// run, and the repeated ALTER would fail.
    /// </summary>
    private void TryAddColumn(string table, string column, string alterSql)
    {
        if (!TableExists(table) || ColumnExists(table, column))
            return;
        ExecuteRaw(alterSql);
    }

    private bool ColumnExists(string table, string column)
    {
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table})";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Runs one or more statements without parameters or locking. Callers are the schema steps,
    /// which already run under _lock inside InitializeAsync.
    /// </summary>
    private void ExecuteRaw(string sql)
    {
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private void SetUserVersion(int version)
    {
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = $"PRAGMA user_version = {version}";
        cmd.ExecuteNonQuery();
    }
}
