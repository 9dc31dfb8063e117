/*
 * Turns online-order JSON from the server into editable order drafts, then merges and checks those
 * drafts per table for display. ParseList deserializes the response array into DTOs, and ToDraft
 * maps each DTO to a draft. In that mapping, null strings become "", the party size is parsed and
 * clamped, and the item and order payloads are stored as JSON text. MergeQrOrders and
 * FindDoubtTableNos work on those drafts by table number. Item JSON may arrive either as an array
 * or as a string holding an array. ParseItems accepts both shapes and turns them into ExternalLine
 * objects, which ToJsonObject writes back out.
 */
using System.Globalization;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// LAN/Cloud online orders — QR merge/doubt
/// </summary>
public static class OnlineOrderMapper
{
    /// <summary>
    /// Anything other than a JSON array yields an empty list, as does a null deserialization
    /// result. JsonOptions.Default decides how property names map onto the DTO.
    /// </summary>
    public static List<OnlineOrderDto> ParseList(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Array)
            return new List<OnlineOrderDto>();
        return JsonSerializer.Deserialize<List<OnlineOrderDto>>(response.GetRawText(), JsonOptions.Default)
               ?? new List<OnlineOrderDto>();
    }

    /// <summary>
    /// IpBlocked is true only when the server sends exactly 1. ItemsJson and OrderJson are always
    /// non-null strings after normalization.
    /// </summary>
    public static OnlineOrderDraft ToDraft(OnlineOrderDto dto) => new()
    {
        Sn = dto.Sn,
        TableNo = dto.TableNo,
        ItemsJson = NormalizeItemsJson(dto.Items),
        Created = dto.Created ?? "",
        AmountDue = dto.AmountDue,
        PartySize = ParsePartySize(dto.PartySize),
        Name = dto.Name ?? "",
        Phone = dto.Phone ?? "",
        Address = dto.Address ?? "",
        Memo = dto.Memo ?? "",
        DeliveryMemo = dto.DeliveryMemo ?? "",
        Payment = dto.Payment ?? "",
        Type = dto.Type ?? "",
        Status = dto.Status ?? "",
        SentSms = dto.SentSms,
        RiderCalled = dto.RiderCalled,
        PayStatus = dto.PayStatus ?? "",
        DeliveryFee = dto.DeliveryFee,
        MemberSn = dto.MemberSn,
        ClientIp = dto.ClientIp ?? "",
        IpBlocked = dto.IpBlocked == 1,
        DailyNo = dto.DailyNo,
        DeliveryFeeItemId = dto.DeliveryFeeItemId,
        OrderJson = NormalizeOrderJson(dto.Order)
    };

    /// <summary>Order payload — server อาจเป็น object หรือ JSON string</summary>
    public static string NormalizeOrderJson(JsonElement order)
    {
        // A string payload is returned as is and is not checked to be valid JSON. An object is
        // kept as its raw text. Null, arrays, numbers and other kinds all become "".
        if (order.ValueKind == JsonValueKind.String)
            return order.GetString() ?? "";
        if (order.ValueKind != JsonValueKind.Object)
            return "";
        return order.GetRawText();
    }

    /// <summary>QR merge — orders of the same table are combined into one row.</summary>
    public static List<OnlineOrderDraft> MergeQrOrders(IEnumerable<OnlineOrderDraft> rows)
    {
        // Rows keep the order in which each table number first appears. The lookup is a linear
        // search, so cost grows with the square of the row count.
        var merged = new List<OnlineOrderDraft>();
        foreach (var row in rows)
        {
            // Rows match on TableNo alone, so every row for a table folds into the first row's
            // copy. That copy keeps the first row's Sn, AmountDue, Created and other fields.
            var qrIdx = merged.FindIndex(
                x => x.TableNo == row.TableNo);

            // Items are re-parsed even for a table's first row, so every ItemsJson in the result
            // has the single shape that ToJsonObject writes.
            var lines = ParseItems(row.ItemsJson);
            if (qrIdx >= 0)
            {
                // Example: the first row for table 3 has 2 lines and a later row has 1, so the
                // merged row ends up with 3 lines in arrival order.
                var combined = ParseItems(merged[qrIdx].ItemsJson);
                combined.AddRange(lines);
                merged[qrIdx].ItemsJson = JsonSerializer.Serialize(combined.Select(ToJsonObject), JsonOptions.Default);
                // A later row's non-null party size replaces the earlier one; a null leaves it
                // unchanged.
                if (row.PartySize is { } ps)
                    merged[qrIdx].PartySize = ps;
            }
            else
            {
                // Working on a copy means later merges that change ItemsJson or PartySize do not
                // alter the caller's draft.
                var copy = Clone(row);
                copy.ItemsJson = JsonSerializer.Serialize(lines.Select(ToJsonObject), JsonOptions.Default);
                merged.Add(copy);
            }
        }

        return merged;
    }

    /// <summary>
    /// Same table + same amount_due twice = possible duplicate QR.
    /// Same table + different totals = merge (not doubt).
    /// </summary>
    public static HashSet<int> FindDoubtTableNos(IEnumerable<OnlineOrderDraft> rows)
    {
        // Only each table's first amount is stored, and later rows are compared with it, not with
        // each other. For table 5, amounts 100, 150, 100 flag it, but 100, 150, 150 do not.
        var firstByTable = new Dictionary<int, double>();
        var doubt = new HashSet<int>();
        foreach (var row in rows)
        {
            if (!firstByTable.TryGetValue(row.TableNo, out var prev))
            {
                firstByTable[row.TableNo] = row.AmountDue;
                continue;
            }

            // A tolerance is used because AmountDue is a double.
            if (Math.Abs(prev - row.AmountDue) < 0.0001)
                doubt.Add(row.TableNo);
        }

        return doubt;
    }

    /// <summary>
    /// Joins every digit in the name, so "10A" gives "10" and "T1-2" gives "12". A null or
    /// digit-free name gives "".
    /// </summary>
    public static string DigitsFromName(string? name) =>
        new((name ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Orders carry logical table_no (e.g. 1, 10A, 10B) from QR — not the DB row id.
    /// Split===0 and parse digits from table name.
    /// </summary>
    public static PosTable? FindTableByLogicalNo(IEnumerable<PosTable> tables, int tableNo) =>
        tables.FirstOrDefault(t =>
            t.Split == 0
            && int.TryParse(DigitsFromName(t.Name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var logical)
            && logical == tableNo);

    /// <summary>
    /// Returns "" when no unsplit table matches. Otherwise it prefers a non-blank DisplayName and
    /// falls back to Name.
    /// </summary>
    public static string DisplayNameForTable(IEnumerable<PosTable> tables, int tableNo)
    {
        var table = FindTableByLogicalNo(tables, tableNo);
        if (table is null)
            return "";
        if (!string.IsNullOrWhiteSpace(table.DisplayName))
            return table.DisplayName!;
        return table.Name;
    }

    /// <summary>
    /// Accepts a number or a numeric string, floors it, drops results below 1 and caps at 99. For
    /// example "3.7" gives 3, 0.5 gives null and 150 gives 99.
    /// </summary>
    public static int? ParsePartySize(JsonElement raw)
    {
        if (raw.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;

        // The string branch's body is empty because TryParse has already written n.
        double n;
        if (raw.ValueKind == JsonValueKind.Number)
            n = raw.GetDouble();
        else if (raw.ValueKind == JsonValueKind.String && double.TryParse(
                     raw.GetString(),
                     NumberStyles.Any,
                     CultureInfo.InvariantCulture,
                     out n))
        {
        }
        else
            return null;

        var floored = (int)Math.Floor(n);
        if (floored < 1)
            return null;
        return Math.Min(99, floored);
    }

    public static string FormatOrderTime(string? created)
    {
        if (string.IsNullOrWhiteSpace(created))
            return "";
        // Parses with invariant culture, treating the value as local time, and falls back to the
        // current culture. The output is the day, abbreviated month and 12-hour time with AM/PM.
        // Text that cannot be parsed is returned unchanged.
        if (DateTime.TryParse(
                created,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var dt) || DateTime.TryParse(created, out dt))
        {
            return dt.ToString("dd MMM, h:mm tt", CultureInfo.InvariantCulture);
        }

        return created;
    }

    /// <summary>
    /// Blank input or malformed JSON gives an empty list. The lines are fully built into
    /// ExternalLine objects before the document is disposed.
    /// </summary>
    public static List<ExternalLine> ParseItems(string? itemsJson)
    {
        if (string.IsNullOrWhiteSpace(itemsJson))
            return new List<ExternalLine>();
        try
        {
            using var doc = JsonDocument.Parse(itemsJson);
            return ParseItems(doc.RootElement);
        }
        catch (JsonException)
        {
            return new List<ExternalLine>();
        }
    }

    /// <summary>
    /// AsArray unwraps both shapes. A non-array root, or a string without an array inside, yields
    /// no lines.
    /// </summary>
    public static List<ExternalLine> ParseItems(JsonElement items)
    {
        var lines = AsArray(items);
        var result = new List<ExternalLine>();
        foreach (var el in lines)
            result.Add(ParseLine(el));
        return result;
    }

    /// <summary>
    /// One "name - count" entry per line, joined by newlines. A blank name shows as the item id,
    /// for example "#15 - 1".
    /// </summary>
    public static string FormatItemLines(string itemsJson)
    {
        var lines = ParseItems(itemsJson).Select(x =>
        {
            var name = string.IsNullOrWhiteSpace(x.Name) ? $"#{x.ItemId}" : x.Name;
            return $"{name} - {x.Count}";
        });
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// String content is passed through without validation, and a blank string becomes "[]". An
    /// array keeps its raw text, and any other kind becomes "[]".
    /// </summary>
    public static string NormalizeItemsJson(JsonElement items)
    {
        if (items.ValueKind == JsonValueKind.String)
        {
            var raw = items.GetString() ?? "[]";
            return string.IsNullOrWhiteSpace(raw) ? "[]" : raw;
        }

        if (items.ValueKind == JsonValueKind.Array)
            return items.GetRawText();

        return "[]";
    }

    private static OnlineOrderDraft Clone(OnlineOrderDraft row) => new()
    {
        Sn = row.Sn,
        TableNo = row.TableNo,
        ItemsJson = row.ItemsJson,
        Created = row.Created,
        AmountDue = row.AmountDue,
        PartySize = row.PartySize,
        Name = row.Name,
        Phone = row.Phone,
        Address = row.Address,
        Memo = row.Memo,
        DeliveryMemo = row.DeliveryMemo,
        Payment = row.Payment,
        Type = row.Type,
        Status = row.Status,
        SentSms = row.SentSms,
        RiderCalled = row.RiderCalled,
        PayStatus = row.PayStatus,
        DeliveryFee = row.DeliveryFee,
        MemberSn = row.MemberSn,
        ClientIp = row.ClientIp,
        IpBlocked = row.IpBlocked,
        DailyNo = row.DailyNo,
        DeliveryFeeItemId = row.DeliveryFeeItemId,
        OrderJson = row.OrderJson
    };

    /// <summary>
    /// Returns elements that are still usable after this method returns, whichever of the two item
    /// shapes arrives.
    /// </summary>
    private static IEnumerable<JsonElement> AsArray(JsonElement items)
    {
        if (items.ValueKind == JsonValueKind.Array)
            return items.EnumerateArray();
        if (items.ValueKind == JsonValueKind.String)
        {
            var raw = items.GetString();
            if (string.IsNullOrWhiteSpace(raw))
                return Array.Empty<JsonElement>();
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    return doc.RootElement.Clone().EnumerateArray().ToList();
            }
            catch (JsonException)
            {
                return Array.Empty<JsonElement>();
            }
        }

        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// A non-object element still produces a line, with zeros, empty strings and a count of 1.
    /// </summary>
    private static ExternalLine ParseLine(JsonElement el)
    {
        var flavors = "";
        if (el.ValueKind == JsonValueKind.Object
            && el.TryGetProperty("flavors", out var flv))
        {
            // Only a string flavors value is kept; any other kind becomes "".
            flavors = flv.ValueKind == JsonValueKind.String ? flv.GetString() ?? "" : "";
        }

        var line = new ExternalLine
        {
            ItemId = ReadInt(el, "itemId", "id"),
            Count = Math.Max(1, ReadInt(el, "count")),
            AmountDis = ReadDecimal(el, "amountDis"),
            Price = ReadDecimal(el, "price"),
            Name = ReadString(el, "name"),
            Option = ReadString(el, "option"),
            Selections = ReadString(el, "selections"),
            Flavors = flavors,
            Memo = ReadString(el, "memo")
        };

        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("addons", out var addonsEl)
                                                 && addonsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in addonsEl.EnumerateArray())
            {
                line.Addons.Add(new ExternalAddon
                {
                    ItemId = ReadInt(a, "itemId", "id"),
                    Count = ReadInt(a, "count")
                });
            }
        }

        return line;
    }

    /// <summary>
    /// The property names are the same keys ParseLine reads, so merged ItemsJson can be parsed
    /// again into the same fields.
    /// </summary>
    private static object ToJsonObject(ExternalLine line) => new
    {
        itemId = line.ItemId,
        count = line.Count,
        amountDis = line.AmountDis,
        price = line.Price,
        name = line.Name,
        option = line.Option,
        selections = line.Selections,
        flavors = line.Flavors,
        memo = line.Memo,
        addons = line.Addons.Select(a => new { itemId = a.ItemId, count = a.Count }).ToList()
    };

    /// <summary>
    /// Names are tried in order, and the first present property that yields a number wins. A
    /// non-numeric string falls through to the next name, so {"itemId":"x","id":7} gives 7. A
    /// fractional number such as 2.9 fails TryGetInt32 and is truncated to 2.
    /// </summary>
    private static int ReadInt(JsonElement el, params string[] names)
    {
        if (el.ValueKind != JsonValueKind.Object)
            return 0;
        foreach (var name in names)
        {
            if (!el.TryGetProperty(name, out var v))
                continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i))
                return i;
            if (v.ValueKind == JsonValueKind.String
                && int.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out i))
            {
                return i;
            }

            if (v.ValueKind == JsonValueKind.Number)
                return (int)v.GetDouble();
        }

        return 0;
    }

    /// <summary>
    /// An exact decimal is preferred. A number outside decimal's range is read through double
    /// instead. Numeric strings are parsed with invariant culture, and anything else gives 0.
    /// </summary>
    private static decimal ReadDecimal(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v))
            return 0;
        if (v.ValueKind == JsonValueKind.Number)
            return v.TryGetDecimal(out var d) ? d : (decimal)v.GetDouble();
        if (v.ValueKind == JsonValueKind.String
            && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p))
            return p;
        return 0;
    }

    private static string ReadString(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v))
            return "";
        // A non-string value comes back as its JSON text, so 5 gives "5" and an object gives its
        // raw JSON. A JSON null gives "".
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
    }
}
