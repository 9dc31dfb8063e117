namespace PellaVex.Helpers;

/// <summary>
/// Pure local cancel/delivery gates, checked before network I/O.
/// </summary>
public static class OrderCancelRules
{
    /// <summary>-1 must never become SendToDeliveryApp(-1).</summary>
    public static bool CanSave(int personId) => personId >= 0;

    /// <summary>
    /// A takeout-tab delivery with no delivery printout and a non-pre-order
    /// reference skips the kitchen reprint.
    /// </summary>
    public static bool SkipKitchenPrint(
        bool isTakeoutTab,
        bool delivery,
        bool deliveryPrintout,
        string refName) =>
        !(refName ?? "").Contains("pre-order", StringComparison.OrdinalIgnoreCase)
        && isTakeoutTab && delivery && !deliveryPrintout;
}
