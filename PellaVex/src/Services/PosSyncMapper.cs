/*
 * Converts table, order, menu item, category and branch-option models into anonymous objects whose
 * camelCase property names shape the JSON sent to clients, and reads an inbound table back from
 * JSON. ToWireTable nests ToWireOrder, and ToWireOrder falls back to CreateEmptyOrder when no
 * order exists, so a wire table carries an order object even for an empty table. Null strings are
 * replaced with "" (or "0" for the discount type) so those fields never reach the wire as null,
 * and several item fields are sent as fixed constants. Serialize and ParseTable share
 * OrderJson.Options, so writing and reading use the same settings.
 */
using System.Collections.Generic;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public static class PosSyncMapper
{
    /// <summary>
    /// The display name falls back to Name when DisplayName is blank; for example DisplayName " "
    /// with Name "T5" sends "T5". A null order is replaced by an empty placeholder order for this
    /// table.
    /// </summary>
    public static object ToWireTable(PosTable table, PosOrder? order)
    {
        return new
        {
            id = table.Id,
            name = table.Name ?? "",
            orderId = table.OrderId,
            guestCount = table.GuestCount,
            adultCount = table.AdultCount,
            childCount = table.ChildCount,
            reserved = table.Reserved ?? "",
            status = table.Status,
            groupId = table.GroupId,
            zoneId = table.ZoneId,
            displayName = string.IsNullOrWhiteSpace(table.DisplayName) ? table.Name : table.DisplayName,
            order = ToWireOrder(order, table)
        };
    }

    public static object ToWireOrder(PosOrder? order, PosTable? table)
    {
        // With no order, the placeholder has Id 0 and points back at the table, so the client sees
        // an empty order rather than null.
        var o = order ?? CreateEmptyOrder(table);
        // refId falls back to the table id when the order's RefId is 0, and refName falls back to
        // the table's DisplayName when the order's own name is blank.
        return new
        {
            id = o.Id,
            dailyId = o.DailyId,
            refId = o.RefId != 0 ? o.RefId : table.Id,
            refName = string.IsNullOrWhiteSpace(o.RefName) ? table.DisplayName : o.RefName,
            items = o.Items,
            amountDis = o.AmountDis,
            amountDue = o.AmountDue,
            amountDueGroup = o.AmountDueGroup,
            amountSubtotal = o.AmountSubtotal,
            amountTax = o.AmountTax,
            amountServiceCharge = o.AmountServiceCharge,
            disValue = o.DisValue ?? "",
            disType = o.DisType ?? "0",
            disBarcode = o.DisBarcode ?? "",
            status = o.Status,
            extraCharge = o.ExtraCharge,
            created = o.Created ?? "",
            takeout = o.Takeout,
            delivery = o.Delivery,
            updated = o.Updated,
            groupId = o.GroupId,
            discountData = o.DiscountData,
            lastOrderItemLine = o.LastOrderItemLine,
            hasServiceCharge = o.HasServiceCharge,
            partySize = o.PartySize
        };
    }

    public static object ToWireItem(MenuItem item)
    {
        // Id, name and price come from the item's Resolved* values. available inverts OutOfStock:
        // 1 becomes 0, and any other value becomes 1.
        return new
        {
            id = item.ResolvedId,
            name = item.ResolvedName,
            nameKr = item.NameKr ?? "",
            nameCn = item.NameCn ?? "",
            price = item.ResolvedPrice,
            picFilename = item.PicFilename ?? "",
            categoryId = item.CategoryId,
            options = item.Options ?? "",
            selections = item.Selections ?? "",
            flavors = item.Flavors ?? "",
            description = item.Description ?? "",
            place = item.PlaceId,
            available = item.OutOfStock == 1 ? 0 : 1,
            itemNumber = item.ItemNumber ?? "",
            addons = item.Addons ?? "",
            maxAddons = item.MaxAddons,
            autoAssign = 0,
            individual = item.Individual,
            deleted = item.Deleted,
            priority = item.Priority,
            bundle = 0,
            defaultRequest = 0,
            printText = "",
            hot = 0,
            visibleOnPos = item.VisiblePosMenu,
            imageUrl = "",
            stock = 0,
            taKey = "",
            takeout = item.Sst,
            sst = 0,
            favoriteCount = 0
        };
    }

    public static object ToWireCategory(Category category)
    {
        // channel defaults to "R" when the category has no channel, so blank, whitespace and null
        // all send "R".
        return new
        {
            id = category.ResolvedId,
            name = category.Name ?? "",
            attr = category.Attr ?? "",
            priority = category.Priority,
            market = category.Market ?? "",
            channel = string.IsNullOrWhiteSpace(category.Channel) ? "R" : category.Channel,
            visibleOnPos = category.VisiblePosMenu
        };
    }

    public static object ToWireSystemOptions(Branch branch, SystemOption options)
    {
        // The branch's Sn is sent as the id, and itemAttributes is always an empty array.
        return new
        {
            id = branch.Sn,
            useQrMenu = options.UseQrMenu,
            useMenuOrder = options.UseMenuOrder,
            usePreOrder = options.UsePreOrder,
            layoutMode = options.LayoutMode,
            menuWithImage = options.MenuWithImage,
            menuWithAddon = options.MenuWithAddon,
            itemAttributes = new object[] { }
        };
    }

    /// <summary>
    /// Uses the same DisplayName-then-Name fallback as ToWireTable. Items starts as an empty list
    /// and DisType as "0", matching the defaults ToWireOrder would send.
    /// </summary>
    public static PosOrder CreateEmptyOrder(PosTable table)
    {
        return new PosOrder
        {
            Id = 0,
            DailyId = 0,
            RefId = table.Id,
            RefName = string.IsNullOrWhiteSpace(table.DisplayName) ? table.Name : table.DisplayName,
            Items = new List<PosOrderItem>(),
            DisType = "0"
        };
    }

    public static PosSyncTable ParseTable(string json)
    {
        // A JSON literal null yields a fresh PosSyncTable with default values instead of null.
        // Malformed JSON still throws from the serializer.
        return JsonSerializer.Deserialize<PosSyncTable>(json, OrderJson.Options) ?? new PosSyncTable();
    }

    public static string Serialize(object value)
    {
        return JsonSerializer.Serialize(value, OrderJson.Options);
    }
}

/// <summary>
/// Inbound table shape for ParseTable. String properties start as "", so fields absent from the
/// JSON stay empty rather than null.
/// </summary>
public sealed class PosSyncTable
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int OrderId { get; set; }
    public PosOrder? Order { get; set; }
    public int GuestCount { get; set; }
    public int AdultCount { get; set; }
    public int ChildCount { get; set; }
    public string Reserved { get; set; } = "";
    public int Status { get; set; }
    public int GroupId { get; set; }
    public int ZoneId { get; set; }
    public string DisplayName { get; set; } = "";
}
