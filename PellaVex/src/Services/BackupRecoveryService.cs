/*
 * Moves a device's settings and data to and from the server for the whole-device rescue path.
 * Upload reads each mapped local file, with missing files sent as empty strings, adds the exported
 * table rows as one JSON string under "tables", prefixes every key with "p_" and posts the form.
 * Download fetches the stored settings and the full sales list first, and only then writes files,
 * migrates tables and replaces local sales. ImportSalesAsync does only the sales part.
 * StorageFiles is the one key-to-file map used in both directions, and the Text, Int and Dec
 * helpers read JSON fields whose numbers may arrive as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// 設定 ▸ 認證裝置 ▸ 備份/還原 — 對齊 KPOSv4 的 backup.js 與 recoverSalesData.js。
///
/// 這是「整台裝置換新的救援」流程,不是 SQLite 檔案備份。
///
///   上傳  POST /Migration/storage  ← 各個 config 檔 + 本機表資料
///   取回  GET  /Migration/storage
///         GET  /Sales/all          ← 帳單,整批匯入本機
/// </summary>
public static class BackupRecoveryService
{
    public const string StoragePath = "/Migration/storage";
    public const string SalesAllPath = "/Sales/all";

    /// <summary>
    /// Throws InvalidOperationException carrying the server error, or "Backup failed" when the
    /// error is blank; success returns fixed text.
    /// </summary>
    public static async Task<string> UploadAsync(
        RestApiService api, LocalPosRepository local, string? accessToken,
        CancellationToken cancellationToken = default)
    {
        var fields = ReadLocalFields();
        var tableRows = await local.ExportBackupTablesAsync(cancellationToken).ConfigureAwait(false);
        // The tables go out as one serialized JSON string field. Download reads that field back
        // with Text and deserializes it.
        fields["tables"] = JsonSerializer.Serialize(tableRows, JsonOptions.Default);
        var form = ToForm(fields);
        var response = await api.PostFormAsync(
            StoragePath, form, accessToken, cancellationToken, ApiConstants.LongTimeout).ConfigureAwait(false);
        if (!response.Status)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Error)
                ? "Backup failed" : response.Error);
        return "Success!!";
    }

    /// <summary>
    /// 取回備份 + 帳單。兩個 GET 都成功才寫本機;否則拋例外、繼續用目前的資料。
    /// </summary>
    public static async Task<RecoveryResult> DownloadAsync(
        RestApiService api, LocalPosRepository local, SaleRepository sales,
        string? accessToken, CancellationToken cancellationToken = default)
    {
        // 1) 先打對端:禁止先清空本機再下載,否則 500 時無法復原(對齊 v4 recoverSalesData.js 的 await 順序)。
        var stored = await api.GetAsync(StoragePath, accessToken, cancellationToken).ConfigureAwait(false);
        // The stored backup must be a JSON object; any other shape is treated as no backup.
        if (!stored.Status || stored.Response.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stored.Error)
                ? "No backup on the server" : stored.Error);

        // /Sales/all 掛在 v2,走 V2 前綴;打到 v1 只會得 404。
        var remote = await api.GetV2Async(SalesAllPath, accessToken, cancellationToken).ConfigureAwait(false);
        // The sales list must be a JSON array. Only when both checks pass does the code go on to
        // change anything on the device.
        if (!remote.Status || remote.Response.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(remote.Error)
                ? "Could not read sales" : remote.Error);

        // 2) 兩個 GET 都過了 → 才動本機。一行帳寫不進去就跳過這行,不會拖垮整批。
        var written = ApplyStorage(stored.Response);

        var tableCount = 0;
        // When "tables" is absent or blank, local tables are not touched and the table count stays
        // 0.
        var tablesRaw = Text(stored.Response, "tables");
        if (!string.IsNullOrWhiteSpace(tablesRaw))
        {
            var tableRows = JsonSerializer.Deserialize<List<BackupTableRow>>(tablesRaw, JsonOptions.Default) ?? [];
            await local.MigrateBackupTablesAsync(tableRows, cancellationToken).ConfigureAwait(false);
            tableCount = tableRows.Count;
        }

        // Local sales are deleted only when the server returned at least one sale, so an empty
        // remote list keeps the local sales. Files and tables written above stay written if a
        // later step throws.
        if (remote.Response.GetArrayLength() > 0)
            await sales.DeleteAllSalesAsync(cancellationToken).ConfigureAwait(false);

        var imported = 0;
        // Each row is mapped and inserted on its own. Any exception, whether from mapping or from
        // the insert, skips only that row.
        foreach (var row in remote.Response.EnumerateArray())
        {
            try
            {
                await sales.AddSaleAsync(MapRecoveredSale(row), cancellationToken).ConfigureAwait(false);
                imported++;
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Recovery] sale skipped: " + ex.Message);
            }
        }

        // The imported count is returned next to the remote count so the caller can see skipped
        // rows, for example 48 of 50.
        return new RecoveryResult(written, tableCount, imported, remote.Response.GetArrayLength());
    }

    /// <summary>營收頁「Recover」：只匯入 /Sales/all，不動 storage／tables。</summary>
    public static async Task<int> ImportSalesAsync(
        RestApiService api, SaleRepository sales, string? accessToken,
        CancellationToken cancellationToken = default)
    {
        // This uses the same v2 sales endpoint as DownloadAsync.
        var response = await api.GetV2Async(SalesAllPath, accessToken, cancellationToken).ConfigureAwait(false);
        if (!response.Status || response.Response.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Error)
                ? "Could not read sales" : response.Error);

        // Unlike DownloadAsync, an empty list is treated as an error here.
        if (response.Response.GetArrayLength() == 0)
            throw new InvalidOperationException("No data returned from server");

        var parsed = new List<PosSale>();
        // All rows are mapped before anything is deleted, so a response with no usable rows leaves
        // local sales intact. Only JsonException is skipped per row; any other exception
        // propagates before the delete.
        foreach (var row in response.Response.EnumerateArray())
        {
            try { parsed.Add(MapRecoveredSale(row)); }
            catch (JsonException ex) { AppLog.Warn("[ImportSales] row skipped: " + ex.Message); }
        }

        if (parsed.Count == 0)
            throw new InvalidOperationException("No valid sales to import");

        // An insert exception here is not caught per row, unlike in DownloadAsync, and it
        // propagates after the delete has already run.
        await sales.DeleteAllSalesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var sale in parsed)
            await sales.AddSaleAsync(sale, cancellationToken).ConfigureAwait(false);

        return parsed.Count;
    }

    // ---------------------------------------------------------------------
    //  內部 helper — 解析器/對映。
    // ---------------------------------------------------------------------

    /// <summary>備份時要送出去的本機檔。key 即後端 item。</summary>
    internal static Dictionary<string, string> ReadLocalFields()
    {
        // A file that is missing is sent as an empty string. On restore, ApplyStorage skips empty
        // values, so the target device keeps its own copy of that file.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, file) in StorageFiles)
        {
            var path = AppPaths.GetFile(file);
            values[key] = File.Exists(path) ? File.ReadAllText(path) : "";
        }
        return values;
    }

    /// <summary>把 storage 的回應逐欄寫成本機檔。只寫非空欄位。</summary>
    internal static int ApplyStorage(JsonElement storage)
    {
        // The directory is created before any file is written.
        AppPaths.EnsureDirectory();
        var written = 0;
        foreach (var (key, file) in StorageFiles)
        {
            var value = Text(storage, key);
            if (string.IsNullOrEmpty(value)) continue;
            File.WriteAllText(AppPaths.GetFile(file), value);
            written++;
        }
        return written;
    }

    /// <summary>欄位前綴 p_ 對齊 $db->storeDbTable 的約定。</summary>
    internal static List<KeyValuePair<string, string>> ToForm(IReadOnlyDictionary<string, string> fields)
    {
        var form = new List<KeyValuePair<string, string>>(fields.Count);
        // For example, key "systemOption" becomes "p_systemOption", and a null value is sent as an
        // empty string.
        foreach (var (key, value) in fields)
            form.Add(new KeyValuePair<string, string>("p_" + key, value ?? ""));
        return form;
    }

    /// <summary>
    /// <c>/Sales/all</c> 的一行 → 本機帳。sale_id 直接沿用,匯入後即視為已同步。
    /// </summary>
    internal static PosSale MapRecoveredSale(JsonElement row)
    {
        // The items and discountData fields may arrive as nested JSON. Text returns such values as
        // raw JSON text, which OrderJson then parses.
        var items = Text(row, "items");
        var discounts = Text(row, "discountData");
        // A blank service_type defaults to "R", and any non-zero einvoiceRequested means true.
        // Fields that are missing or null become "", 0 or 0m.
        return new PosSale
        {
            SaleId = Int(row, "sale_id"),
            RefName = Text(row, "refName"),
            AmountDue = Dec(row, "amount_due"),
            RoundedDue = Dec(row, "roundedDue"),
            AmountDis = Dec(row, "discount"),
            AmountTendered = Dec(row, "payment_amount"),
            AmountSubtotal = Dec(row, "subtotal"),
            AmountTax = Dec(row, "tax"),
            AmountServiceCharge = Dec(row, "serviceCharge"),
            AmountVoucher = Dec(row, "amountVoucher"),
            ChangeDue = Dec(row, "cash_refund"),
            ExtraCharge = Dec(row, "extra_charge"),
            Items = OrderJson.DeserializeItems(items),
            Type = Text(row, "payment_type"),
            ServiceType = string.IsNullOrEmpty(Text(row, "service_type")) ? "R" : Text(row, "service_type"),
            Created = Text(row, "sale_time"),
            Status = Int(row, "sale_status"),
            Synced = 1,
            DisBarcode = Text(row, "disBarcode"),
            DiscountData = OrderJson.DeserializeDiscounts(discounts),
            SellerPersonId = Int(row, "staff_person_id"),
            Sequence = Int(row, "sequence"),
            PartySize = Int(row, "party_size"),
            TaxData = Text(row, "taxData"),
            TransactionId = Text(row, "transactionId"),
            EinvoiceNumber = Text(row, "einvoiceNumber"),
            EinvoiceUuid = Text(row, "einvoiceUuid"),
            EinvoiceQr = Text(row, "einvoiceQr"),
            EinvoiceRequested = Int(row, "einvoiceRequested") != 0,
            EinvoiceSubmittedAt = Text(row, "einvoiceSubmittedAt"),
            EinvoiceFailReason = Text(row, "einvoiceFailReason"),
        };
    }

    /// <summary>
    /// A missing or null field becomes "", and strings are unwrapped. Every other kind comes back
    /// as raw JSON text; for example, the number 12.5 gives "12.5" and an object gives its JSON.
    /// </summary>
    private static string Text(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return "";
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
    }

    /// <summary>
    /// A JSON number that fits in Int32 is taken directly; anything else is parsed as
    /// invariant-culture integer text. For example, "42" gives 42, while "4.2", an out-of-range
    /// value or "abc" gives 0.
    /// </summary>
    private static int Int(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n))
            return n;
        return int.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// A number that fits in decimal is taken directly; otherwise the text is parsed with
    /// NumberStyles.Number in invariant culture. For example, "1,234.50" gives 1234.50, and
    /// unparseable text gives 0m.
    /// </summary>
    private static decimal Dec(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return 0m;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var n))
            return n;
        return decimal.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    }

    /// <summary>(後端 key, 本機檔名) 對照。key 即 v8 寫死的 form item。</summary>
    private static readonly (string Key, string File)[] StorageFiles =
    {
        ("layout", "layout.json"),
        ("config", "config.json"),
        ("systemOption", "system-option.json"),
        ("setup", "setup.json"),
        ("dailySequence", "daily-sequence.json"),
        ("closedBusiness", "closed-business.json"),
        ("join", "join.json"),
        ("version", "storage-version.txt"),
        ("lastOrder", "last-orders.json"),
        ("defaultMembership", "default-membership.json"),
        ("closingCashBalance", "closing-cash-balance.json"),
        ("staffScheduleTimes", "staff-schedule-times.json"),
        ("saleToPoints", "sale-to-points.json"),
        ("tableZones", "table-zones.json"),
        ("customerDisplayFlag", "customer-display-flag.txt"),
        ("billSequence", "bill-sequence.json"),
        ("device", "device.json"),
        ("nationCode", "nation-code.txt"),
        ("cardTerminal", "card-terminal.json"),
        ("ipBand", "ip-band.txt"),
        ("disableDualScreen", "disable-dual-screen.txt"),
        ("bluetoothDeviceId", "bluetooth-device-id.txt"),
        ("bluetoothServiceUUID", "bluetooth-service-uuid.txt"),
        ("bluetoothCharacteristicUUID", "bluetooth-characteristic-uuid.txt"),
        ("supplierInfo", "supplier-info.json"),
    };
}

/// <summary>
/// One exported table row; a list of these is serialized into the "tables" field and migrated back
/// on download.
/// </summary>
public sealed class BackupTableRow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int TabId { get; set; }
}

/// <summary>
/// Files is the number of setting files written, Tables the number of table rows migrated,
/// SalesImported the number of sales inserted, and SalesRemote the number of sales the server
/// returned.
/// </summary>
public readonly record struct RecoveryResult(int Files, int Tables, int SalesImported, int SalesRemote);
