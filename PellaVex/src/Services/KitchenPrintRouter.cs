/*
 * Decides which order lines each print place (kitchen, bar and so on) gets, and how kitchen slips
 * behave. Every decision starts from ItemPrintPlaceIds, which merges a menu's PlaceId and
 * PlaceId2. GetFilterOrder uses it to build a per-place copy of an order, trimming option
 * selections to those meant for that place. Only branches 3 and 102 follow extra rules: a Kitchen2
 * item also appears on the Kitchen slip, the Kitchen slip is never per item, and the Kitchen slip
 * is skipped when that printer has no device id.
 */
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public static class KitchenPrintRouter
{
    /// <summary>
    /// Only these two branch ids turn on the special kitchen rules used below.
    /// </summary>
    public static bool IsBranchKitchenSplitPrintHardcoded(int branchId) =>
        branchId == 3 || branchId == 102;

    /// <summary>하드코딩된 지점에서 1번 주방 영수증에 5번 주방 메뉴 라인을 합쳐 출력할지 (서버 json-place2 의 USE_KITCHEN1_K2 완화 규칙).</summary>
    public static bool ShouldIncludeKitchen2ItemOnKitchen1Slip(int menuPlaceId, int targetPlaceId, int branchId) =>
        IsBranchKitchenSplitPrintHardcoded(branchId) && targetPlaceId == EnumPlaceId.Kitchen && menuPlaceId == EnumPlaceId.Kitchen2;

    /// <summary>
    /// Returns a clone of the order whose line list is rebuilt for placeId. Delivery-fee lines and
    /// lines whose menu is not found are dropped. A line that prints here is kept whole, with
    /// PrintCount set to its Count. A line that does not print here can still add a copy carrying
    /// only its selections for this place, and each private addon whose menu PlaceId equals
    /// placeId.
    /// </summary>
    public static PosOrder GetFilterOrder(PosOrder order, int placeId, IReadOnlyList<MenuItem> menus, int branchId)
    {
        PosOrder filtered = OrderJson.CloneOrder(order);
        filtered.Items = [];

        foreach (PosOrderItem line in order.Items)
        {
            if (DeliveryFee.IsDeliveryFee(line))
            {
                continue;
            }

            PosOrderItem candidate = OrderItemPrint.CloneItem(line);
            MenuItem? menu = FindMenuItem(menus, line.ItemId);

            if (menu == null)
            {
                continue;
            }

            bool includeOnSlip = ShouldIncludeKitchen2ItemOnKitchen1Slip(menu.PlaceId, placeId, branchId);

            if (ItemPrintsAtPlace(menu, placeId) || includeOnSlip)
            {
                // When the item prints at two places, all selections stay on each slip instead of
                // being trimmed to this place.
                bool splitAtMultiplePrintPlaces = ItemPrintPlaceIds(menu).Count >= 2;
                candidate.Selections = includeOnSlip || splitAtMultiplePrintPlaces
                    ? line.Selections
                    : RemoveSelections(line, placeId, menus);
                candidate.PrintCount = candidate.Count;
                filtered.Items.Add(candidate);
            }
            else
            {
                // For a line that belongs to another place, a copy is added only if some selection
                // prints here. Its Count and PrintCount are those cloned from the line.
                string selections = RemoveSelections(line, placeId, menus);

                if (!string.IsNullOrEmpty(selections))
                {
                    candidate.Selections = selections;
                    filtered.Items.Add(candidate);
                }

                if (line.Addons is { Count: > 0 })
                {
                    foreach (PosOrderAddonItem addon in line.Addons)
                    {
                        MenuItem? addonMenu = FindMenuItem(menus, addon.ItemId);

                        if (addonMenu?.PlaceId == placeId)
                        {
                            filtered.Items.Add(OrderItemPrint.ConvertPrivateAddonToOrderItem(addon, addon.Count, line.Line));
                        }
                    }
                }
            }
        }

        return filtered;
    }

    /// <summary>
    /// Selections are ';'-separated parts of at least three comma fields, where field 1 is the
    /// quantity and field 2 is the menu id. For example, with "a,1,10;b,0,11;c,2,12", where items
    /// 10 and 11 print at placeId and 12 does not, the result is "a,1,10": part b is dropped for
    /// quantity 0 and part c for its place.
    /// </summary>
    public static string RemoveSelections(PosOrderItem orderItem, int placeId, IReadOnlyList<MenuItem> menus)
    {
        string selections = orderItem.Selections ?? "";

        if (string.IsNullOrEmpty(selections))
        {
            return "";
        }

        string[] selectionParts = selections.Split(';');
        var indicesToKeep = new List<int>();

        for (int i = 0; i < selectionParts.Length; i++)
        {
            string[] choice = selectionParts[i].Split(',');

            if (choice.Length < 3)
            {
                continue;
            }

            // A field that does not parse as a number becomes 0, so that part is dropped by the
            // qty check or by the failed menu lookup.
            int.TryParse(choice[1], out int qty);
            int.TryParse(choice[2], out int itemId);
            MenuItem? item = FindMenuItem(menus, itemId);

            if (item != null && ItemPrintsAtPlace(item, placeId) && qty > 0)
            {
                indicesToKeep.Add(i);
            }
        }

        // Despite the method's name, this keeps the parts that print at placeId, joined with ';' and in
        // their original order.
        string result = "";

        foreach (int index in indicesToKeep)
        {
            result += selectionParts[index] + ";";
        }

        // Removes the trailing ';' added after the last kept part.
        return result.Length > 0 ? result[..^1] : "";
    }

    /// <summary>
    /// Unlike GetFilterOrder, a line whose menu is not found counts as printing everywhere, as does
    /// a menu with no place set at all.
    /// </summary>
    public static bool IsOrderItemForPrintPlace(
        PosOrderItem orderItem,
        IReadOnlyList<MenuItem> menus,
        int targetPlaceId,
        int branchId)
    {
        if (DeliveryFee.IsDeliveryFee(orderItem))
        {
            return false;
        }

        MenuItem? menu = FindMenuItem(menus, orderItem.ItemId);

        if (menu == null)
        {
            return true;
        }

        List<int> placeIds = ItemPrintPlaceIds(menu);

        if (placeIds.Count == 0 || placeIds.Contains(targetPlaceId))
        {
            return true;
        }

        return ShouldIncludeKitchen2ItemOnKitchen1Slip(menu.PlaceId, targetPlaceId, branchId);
    }

    /// <summary>
    /// Chooses a substitute place, in order, that has a printer with a device id: Kitchen tries Bar
    /// and then Cashier, Bar tries Kitchen and then Cashier, and Kitchen2 tries Kitchen and then
    /// Cashier. The result is 0 when no candidate matches or the place has no substitutes.
    /// </summary>
    public static int GetPlaceIdReplace(int placeId, IReadOnlyList<PosPrinter> printers)
    {
        int[] candidates = placeId switch
        {
            EnumPlaceId.Kitchen => [EnumPlaceId.Bar, EnumPlaceId.Cashier],
            EnumPlaceId.Bar => [EnumPlaceId.Kitchen, EnumPlaceId.Cashier],
            EnumPlaceId.Kitchen2 => [EnumPlaceId.Kitchen, EnumPlaceId.Cashier],
            _ => [],
        };

        foreach (int id in candidates)
        {
            if (printers.Any(p => p.PlaceId == id && !string.IsNullOrEmpty(p.DeviceId)))
            {
                return id;
            }
        }

        return 0;
    }

    /// <summary>
    /// Per-item slips need the kitchen flag to be on in every case. Bar then follows its own flag,
    /// and in the special branches the Kitchen place itself never uses per-item slips.
    /// </summary>
    public static bool ResolveUsePerItemSlip(
        int placeId,
        bool useKitchenSlipPerItem,
        bool useBarSlipPerItem,
        int branchId)
    {
        if (!useKitchenSlipPerItem)
        {
            return false;
        }

        if (placeId == EnumPlaceId.Bar)
        {
            return useBarSlipPerItem;
        }

        if (IsBranchKitchenSplitPrintHardcoded(branchId))
        {
            return placeId != EnumPlaceId.Kitchen;
        }

        return true;
    }

    /// <summary>
    /// Skips printing only for the Kitchen place in the special branches, and never for a USB
    /// printer. With no printer at all, the missing device id counts as empty, so the slip is
    /// skipped.
    /// </summary>
    public static bool ShouldSkipBranchKitchen1WhenNoIp(int placeId, int branchId, PosPrinter? printer)
    {
        if (!IsBranchKitchenSplitPrintHardcoded(branchId) || placeId != EnumPlaceId.Kitchen)
        {
            return false;
        }

        if (printer?.Connection == "usb")
        {
            return false;
        }

        return string.IsNullOrEmpty(printer?.DeviceId);
    }

    /// <summary>메뉴의 출력처 <c>placeId</c>(1순위)와 추가 출력처 <c>placeId2</c>. JS <c>checkMenuInPlaces</c> — 하나의 품목이 여러 프린터에서 인쇄될 수 있다.</summary>
    public static List<int> ItemPrintPlaceIds(MenuItem? item)
    {
        // Ids of 0 or less mean "not set". For example, (3, 0) and (3, 3) give [3], (0, 5) gives
        // [5], (3, 5) gives [3, 5], and (0, 0) gives [].
        if (item == null)
        {
            return [];
        }

        int placeId = item.PlaceId;
        int placeId2 = item.PlaceId2;

        if (placeId <= 0 && placeId2 <= 0)
        {
            return [];
        }

        if (placeId > 0 && (placeId2 <= 0 || placeId2 == placeId))
        {
            return [placeId];
        }

        if (placeId <= 0)
        {
            return [placeId2];
        }

        return [placeId, placeId2];
    }

    public static bool ItemPrintsAtPlace(MenuItem item, int placeId) =>
        ItemPrintPlaceIds(item).Contains(placeId);

    /// <summary>
    /// Returns the first menu whose ResolvedId matches, or null if none does.
    /// </summary>
    public static MenuItem? FindMenuItem(IReadOnlyList<MenuItem> menus, int itemId) =>
        menus.FirstOrDefault(m => m.ResolvedId == itemId);
}
