/*
 * Builds ESC/POS print jobs for customer receipts, kitchen and bar slips, and end-of-day summary
 * reports by appending text, alignment and size commands to a single EscPosBuilder. CreateEncoder
 * makes that builder and sets its smooth-font mode and code page, and most other public methods
 * then write one section into it, so the order of calls sets the order on paper. The item printers
 * read the builder's smooth-font state to choose between a column layout and a large-text layout,
 * and several methods switch text size with raw commands and switch back to normal before they
 * finish. Selections, flavors and tax breakdowns arrive as semicolon-separated "name,value"
 * strings and are parsed here, with malformed or non-positive entries skipped. The receipt and
 * report footers end with a cut, so they belong last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>小票版式工具（与 Android PrinterLayout 类似）</summary>
public static class PrinterLayout
{
    /// <summary>
    /// Returns a fresh, initialized builder. Its smooth-font mode comes from
    /// SmoothPrint.UsesSmoothFont for the configured print font, and its code page is cp949
    /// (Korean) when SupportKorean is set and cp936 (Simplified Chinese) otherwise. The section
    /// methods below expect a builder made here, because the item printers read its smooth-font
    /// state back through cmd.SmoothFont.
    /// </summary>
    public static EscPosBuilder CreateEncoder(SystemOption options)
    {
        var builder = new EscPosBuilder()
            .Initialize()
            .UseSmoothFont(SmoothPrint.UsesSmoothFont(options.PrintFont));
        return options.SupportKorean
            ? builder.Codepage("cp949")
            : builder.Codepage("cp936");
    }

    /// <summary>
    /// Writes the centred receipt header. It prints an optional logo, the branch name, address,
    /// phone, the TAX INVOICE title and the SST ID. The invoice number, company name, SSM and staff
    /// lines follow only when their inputs are present, and a blank line closes the header. The
    /// conditional lines call Line without setting alignment again, so they keep the centring set
    /// by the block above them.
    /// </summary>
    public static void PrintReceiptHeaderSection(
        EscPosBuilder cmd,
        Branch branch,
        SystemOption options,
        string sstId,
        int sequence,
        int branchId,
        string? sellerName = null)
    {
        // TryEncode gives null when there is no logo to print, and the header then starts with the
        // branch name.
        var logo = ReceiptLogo.TryEncode(options);
        if (logo != null)
        {
            cmd.Align("center").Raw(logo).Newline();
        }
        // Branch 46 prints no branch-name line. Every other branch gets one.
        if (branchId != 46)
        {
            cmd.Align("center").Line(branch.Name);
        }

        cmd.Align("center")
            .Line(branch.Address)
            .Line(branch.Phone)
            .Line("TAX INVOICE")
            .Line("SST ID: " + sstId);

        // A sequence of zero or less prints no invoice number. Otherwise the sequence is
        // zero-padded to 16 digits, so branchId 5 and sequence 123 give "InvoiceNo #:
        // I5-0000000000000123". PadLeft never truncates, so a longer sequence prints in full.
        if (sequence > 0)
        {
            cmd.Line("InvoiceNo #: I" + branchId + "-" + sequence.ToString().PadLeft(16, '0'));
        }

        if (!string.IsNullOrWhiteSpace(options.CompanyName))
        {
            cmd.Line(options.CompanyName);
        }

        // The SSM line appears only when the branch has a non-blank SSM value.
        if (!string.IsNullOrWhiteSpace(branch.Ssm))
        {
            cmd.Line("SSM: " + branch.Ssm);
        }

        // 发票小票的 "Staff" 行：仅 StaffSaleTracking 开启且 sellerName 非空时打印。
        if (options.StaffSaleTracking && !string.IsNullOrWhiteSpace(sellerName))
        {
            cmd.Line("Staff: " + sellerName);
        }

        cmd.Newline();
    }

    /// <summary>
    /// 小票底部：日期与单号一行，随后留空行、按需蜂鸣并切纸。
    /// </summary>
    public static void PrintReceiptFooterSection(EscPosBuilder cmd, PosOrder order, string createdAt, bool beep = true)
    {
        cmd.Align("center").Line(PrinterFormat.GetChildLineSpace(true));
        cmd.Newline();
        cmd.Bold(true);

        // The created time and the "RefName #DailyId" label share one row, each taking half the
        // width, one aligned left and one aligned right.
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = createdAt, Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = $"{order.RefName} #{order.DailyId}", Align = "RIGHT", Width = 0.5 }
        }, bold: false);

        cmd.Bold(false);
        // Five empty lines are fed before the optional beep. Cut is the final command, so the feed
        // lines and the beep all belong to this receipt.
        cmd.Line("").Line("").Line("").Line("").Line("");

        if (beep)
        {
            cmd.Beep();
        }

        cmd.Cut();
    }
    /// <summary>
    /// Prints the large order-reference block: the label, then either DELIVERY or the reference
    /// name from PrinterFormat.GetOrderRefName, and then an order or delivery number where one
    /// applies. Only the type "delivery" counts as delivery. Any other value, including the default
    /// "normal", takes the reference-name path.
    /// </summary>
    public static void PrintRefSection(EscPosBuilder cmd, string label, PosOrder order, string type = "normal", string? phone = null, string? address = null)
    {
        var refName = PrinterFormat.GetOrderRefName(order.RefName, order.DailyId);
        var isDelivery = type == "delivery";
        // Switches to 4-square text for the label, reference and number. The TxtNormal below
        // restores the size before the contact lines, so those lines print at normal size.
        cmd.Raw(EscPosCommands.Txt4Square);
        cmd.Align("center").Line(label).Line(isDelivery ? "DELIVERY" : refName);
        if (isDelivery)
        {
            cmd.Align("center").Line("Delivery Number: " + PrinterFormat.Lpad(order.Id, 4));
        }
        else if (refName.ToLowerInvariant().Contains("pre-order"))
        {
            // Reached only for non-delivery orders whose reference name contains "pre-order" in
            // any letter case, since the test lower-cases the name first. These orders also get
            // their id run through Lpad with width 4.
            cmd.Align("center").Line("Order Number: " + PrinterFormat.Lpad(order.Id, 4));
        }
        cmd.Raw(EscPosCommands.TxtNormal);
        // Phone and address follow a horizontal rule only on delivery orders, and each one is
        // skipped when it is blank.
        if (isDelivery)
        {
            cmd.Newline().Line(PrinterFormat.GetHorizontalLine(true));
            if (!string.IsNullOrWhiteSpace(phone))
            {
                cmd.Align("center").Line("Phone: " + phone);
            }

            if (!string.IsNullOrWhiteSpace(address))
            {
                cmd.Align("center").Line("Address: " + address);
            }
        }
    }
    /// <summary>
    /// Surrounds a horizontal rule with one blank line above it and one below it.
    /// </summary>
    public static void PrintSectionDivider(EscPosBuilder cmd)
    {
        cmd.Newline();
        cmd.Line(PrinterFormat.GetHorizontalLine(true));
        cmd.Newline();
    }
    /// <summary>
    /// Prints a rule, a blank line, and then the created time and "refName #dailyId" on one row
    /// split half and half. Unlike the receipt footer, it does not cut.
    /// </summary>
    public static void PrintOrderMeta(EscPosBuilder cmd, string created, string refName, int dailyId)
    {
        cmd.Align("center").Line(PrinterFormat.GetHorizontalLine(true));
        cmd.Newline();
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = created, Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = $"{refName} #{dailyId}", Align = "RIGHT", Width = 0.5 }
        }, bold: false);
    }
    /// <summary>
    /// Feeds the given number of empty lines. A count of zero or less adds nothing. The summary
    /// footer relies on the default of five.
    /// </summary>
    public static void AppendBottomBlank(EscPosBuilder cmd, int lines = 5)
    {
        for (var i = 0; i < lines; i++)
        {
            cmd.Line("");
        }
    }
    /// <summary>
    /// Prints a bold caption, the QR code for url, two empty lines and a blank line. A two-line
    /// enquiry notice and two more blank lines follow. The url goes to Qrcode unchanged.
    /// </summary>
    public static void PrintEInvoiceQrSection(EscPosBuilder cmd, string url)
    {
        cmd.Newline();
        cmd.Align("center").Bold(true).Line("Scan to view your e-Invoice").Bold(false);
        cmd.Qrcode(url).Line("").Line("");
        cmd.Newline();
        cmd.Align("center").Line("For e-Invoice enquiry or re-issue").Line("please contact the outlet within 72 hours").Newline().Newline();
    }
    /// <summary>
    /// Each flag adds its own bold caption and QR code, and with both flags false nothing is
    /// written. branchId is put into both links as the query value, so each branch gets its own
    /// codes.
    /// </summary>
    public static void PrintPromoQrSection(EscPosBuilder cmd, int branchId, bool booking, bool delivery)
    {
        if (booking)
        {
            cmd.Newline();
            cmd.Align("center").Bold(true).Line("Scan to BOOK a table").Bold(false);
            cmd.Qrcode($"https://restaurant.example/reservation/renewal?s={branchId}").Line("").Line("");
        }

        if (delivery)
        {
            cmd.Newline();
            cmd.Align("center").Bold(true).Line("Scan to order DELIVERY").Bold(false);
            cmd.Qrcode($"https://restaurant.example/menu/listup?s={branchId}&d=1").Line("").Line("");
        }
    }
    /// <summary>
    /// Prints one priced order line with its addons. On receipts that are not final, it also prints
    /// the item's selections, flavors, option and memo. In smooth-font mode the count goes into the
    /// name and the columns split 0.75/0.25. Otherwise the name takes 0.8 of the width and the
    /// total takes the last 0.2, and a second row shows "count x unit price".
    /// </summary>
    public static void PrintItemsWithPrice(
        EscPosBuilder cmd,
        PosOrderItem orderItem,
        int branchId,
        bool isFinalCustomerReceipt,
        bool lineGapEnabled)
    {
        var unitPrice = orderItem.PriceNet;
        // The line total is the unit price times the count, rounded to two places with halves
        // going away from zero, so 3.335 × 3 = 10.005 prints as 10.01. Amounts are formatted with
        // the invariant culture, so the decimal separator is always a dot.
        var lineItemTotal = decimal.Round(unitPrice * orderItem.Count, 2, MidpointRounding.AwayFromZero);
        var smooth = cmd.SmoothFont;

        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell
            {
                Text = smooth ? $"X{orderItem.Count} {orderItem.Name}" : orderItem.Name,
                Align = "LEFT",
                Width = smooth ? 0.75 : 0.8
            },
            new PrinterFormat.LabelCell
            {
                Text = lineItemTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                Align = "RIGHT",
                Width = smooth ? 0.25 : 0.2
            }
        }, bold: false);

        if (!smooth)
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell
                {
                    Text = $"{orderItem.Count} x {unitPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}",
                    Align = "LEFT",
                    Width = 0.8
                }
            }, bold: false);
        }

        // A null Addons list is treated as empty. Unlike the count printers, this method does not
        // filter out addons whose count is zero.
        foreach (var addon in orderItem.Addons ?? new List<PosOrderAddonItem>())
        {
            // PriceNet is used when it is non-zero, and otherwise the list Price is used. An addon
            // with PriceNet 0, Price 2.50 and count 2 prints 5.00.
            var addonPrice = addon.PriceNet != 0m ? addon.PriceNet : addon.Price;
            var addonTotal = decimal.Round(addonPrice * addon.Count, 2, MidpointRounding.AwayFromZero);
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell
                {
                    Text = smooth ? $"X{addon.Count} {addon.Name}" : addon.Name,
                    Align = "LEFT",
                    Width = smooth ? 0.75 : 0.8
                },
                new PrinterFormat.LabelCell
                {
                    Text = addonTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    Align = "RIGHT",
                    Width = smooth ? 0.25 : 0.2
                }
            }, bold: false);
            // In the non-smooth layout, the addon's second row has an empty right cell, while the
            // main item's second row has only a left cell.
            if (!smooth)
            {
                PrinterFormat.PrintLabelValue(cmd, new[]
                {
                    new PrinterFormat.LabelCell
                    {
                        Text = $"{addon.Count} x {addonPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}",
                        Align = "LEFT",
                        Width = 0.8
                    },
                    new PrinterFormat.LabelCell { Text = "", Align = "RIGHT", Width = 0.2 }
                }, bold: false);
            }
        }

        // Child details appear only when this is not the final customer receipt.
        if (!isFinalCustomerReceipt)
        {
            var childPrefix = PrinterFormat.GetChildLineSpace(true);
            // Branch 37 skips selections, flavors and the option, but still prints the memo below.
            if (branchId != 37)
            {
                PrintChildPairs(cmd, orderItem.Selections, childPrefix, smooth);
                PrintChildPairs(cmd, orderItem.Flavors, childPrefix, smooth);
                // An option of exactly "None" counts as no option.
                if (!string.IsNullOrWhiteSpace(orderItem.Option) && orderItem.Option != "None")
                {
                    // Smooth mode starts child lines with "- ". The normal layout uses the child
                    // prefix followed by ">> ", and wraps memos as "L [memo]".
                    cmd.Align("left").Line(smooth ? "- " + orderItem.Option : childPrefix + ">> " + orderItem.Option);
                }
            }

            if (!string.IsNullOrWhiteSpace(orderItem.Memo))
            {
                cmd.Align("left").Line(smooth ? "- " + orderItem.Memo : childPrefix + "L [" + orderItem.Memo + "]");
            }
        }

        // The spacing line after each item is skipped for the branches in RemoveNewLineBranches,
        // even when lineGapEnabled is set.
        if (lineGapEnabled && Array.IndexOf(RemoveNewLineBranches, branchId) < 0)
        {
            cmd.Newline();
        }
    }
    /// <summary>
    /// Prints one item for a slip that shows quantities instead of prices, followed by its
    /// selections, flavors, addons, option and memo. Smooth-font builders are handed to
    /// PrintSmoothCountItem, which returns early. The other builders pick a text size, print the
    /// name and count, and restore normal size at the end when the size was changed.
    /// </summary>
    public static void PrintItemsWithCount(
        EscPosBuilder cmd,
        PosOrderItem orderItem,
        string slipType,
        bool doubleTextWidth,
        IReadOnlyList<MenuItem> menus,
        int placeId,
        int branchId,
        bool isKitchenSlip,
        bool useExtraLargeFont,
        bool lineGapEnabled)
    {
        var itemCount = orderItem.Count;
        // CANCEL slips always show a negative count whatever the stored sign, so 2 and -2 both
        // print as -2.
        if (slipType == "CANCEL")
        {
            itemCount = Math.Abs(itemCount) * -1;
        }

        if (cmd.SmoothFont)
        {
            PrintSmoothCountItem(cmd, orderItem, itemCount, menus, placeId, isKitchenSlip);
            return;
        }

        var bigKitchen = isKitchenSlip && useExtraLargeFont;
        // doubleLineWidth records whether a size command was sent, so the TxtNormal reset near the
        // end runs only in that case.
        var doubleLineWidth = bigKitchen || doubleTextWidth;
        // The 4-square mode wins over double width when both apply. The label is still passed
        // doubleTextWidth so it can size the columns.
        if (bigKitchen)
        {
            cmd.Raw(EscPosCommands.Txt4Square);
        }
        else if (doubleTextWidth)
        {
            cmd.Raw(EscPosCommands.Txt2Width);
        }

        // The big kitchen layout puts the count first in a narrow 0.15 column and the name after
        // it. The regular layout puts the name first and the count right-aligned in the last 0.2.
        if (bigKitchen)
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = itemCount + " ", Align = "LEFT", Width = 0.15 },
                new PrinterFormat.LabelCell { Text = orderItem.Name, Align = "LEFT", Width = 0.85 }
            }, doubleTextWidth, big: true);
        }
        else
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = orderItem.Name, Align = "LEFT", Width = 0.8 },
                new PrinterFormat.LabelCell { Text = itemCount.ToString(), Align = "RIGHT", Width = 0.2 }
            }, doubleTextWidth, big: false);
        }

        var childPrefix = PrinterFormat.GetChildLineSpace(true);
        // Selections and flavors always use the ">>" style here, whatever the text size.
        PrintChildPairs(cmd, orderItem.Selections, childPrefix, dashed: false);
        PrintChildPairs(cmd, orderItem.Flavors, childPrefix, dashed: false);
        // 前台（placeId == 1）打印所有 addon；后厨/Bar 只打印 menus 中属于本区域（PlaceId == placeId）的 addon。
        foreach (var addon in (orderItem.Addons ?? new List<PosOrderAddonItem>()).Where(a => a.Count != 0))
        {
            // Addons with a count of zero were already removed by the Where above. The menu lookup
            // uses the addon's ItemId, and when it finds nothing the addon is skipped on every
            // slip except the cashier's.
            var addonMenu = KitchenPrintRouter.FindMenuItem(menus, addon.ItemId);
            if (placeId != EnumPlaceId.Cashier
                && (addonMenu == null || addonMenu.PlaceId != placeId))
            {
                continue;
            }
            // Addon lines show the name followed by the count, with no price.
            cmd.Align("left").Line($"{childPrefix}>> {addon.Name} {addon.Count}");
        }

        if (!string.IsNullOrWhiteSpace(orderItem.Option) && orderItem.Option != "None")
        {
            cmd.Align("left").Line(childPrefix + ">> " + orderItem.Option);
        }

        if (!string.IsNullOrWhiteSpace(orderItem.Memo))
        {
            cmd.Align("left").Line(childPrefix + "L [" + orderItem.Memo + "]");
        }

        if (doubleLineWidth)
        {
            cmd.Raw(EscPosCommands.TxtNormal);
        }

        if (lineGapEnabled && Array.IndexOf(RemoveNewLineBranches, branchId) < 0)
        {
            cmd.Newline();
        }
    }
    /// <summary>
    /// Prints the dine-in time-limit notice only when the feature is on, the notice text is not
    /// blank, and GetTableTimeLimitMinutes returns a positive limit. Otherwise it writes nothing.
    /// </summary>
    public static void PrintTableTimeNotice(EscPosBuilder cmd, PosOrder order, SystemOption options)
    {
        if (!options.UseTableTimeLimit || string.IsNullOrWhiteSpace(options.TableTimeNotice))
        {
            return;
        }

        var limitMin = GetTableTimeLimitMinutes(order, options);
        if (limitMin <= 0)
        {
            return;
        }

        // Every {LIMIT_MIN} placeholder is replaced with the minutes. The text is then split on
        // line feeds, each line is trimmed, and empty lines are dropped. Trim also strips a
        // trailing carriage return, so text saved with CRLF line endings prints without stray
        // characters.
        var finalText = options.TableTimeNotice.Replace("{LIMIT_MIN}", limitMin.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.Newline().Align("center");
        foreach (var line in finalText.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                cmd.Line(trimmed);
            }
        }

        // The deadline is the order's created time plus the limit, shown in 24-hour HH:mm form, so
        // an order created at 12:15 with a 90-minute limit prints 13:45. Only the time of day is
        // shown, even when the deadline falls after midnight.
        var orderTime = ParseOrderCreated(order.Created) ?? DateTime.Now;
        var deadline = orderTime.AddMinutes(limitMin).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        cmd.Raw(EscPosCommands.Txt4Square);
        cmd.Line("Dine-in ends at: " + deadline);
        cmd.Raw(EscPosCommands.TxtNormal);
    }

    /// <summary>
    /// Picks the limit for the order's time slot: weekday or weekend by day of week, and lunch or
    /// dinner by hour. A slot value is used only when it is positive, and otherwise
    /// TableTimeDefaultMinutes applies. For example, a Saturday order at 18:30 with weekend dinner
    /// set to 0 and a default of 120 gets 120. The method returns 0 when the feature is off, and it
    /// can return zero or less when the default is not positive.
    /// </summary>
    public static int GetTableTimeLimitMinutes(PosOrder order, SystemOption option)
    {
        if (!option.UseTableTimeLimit)
        {
            return 0;
        }

        // When Created is blank or cannot be parsed, the current clock is used, so the slot then
        // depends on when the slip is printed.
        var orderTime = ParseOrderCreated(order.Created) ?? DateTime.Now;
        var isWeekend = orderTime.DayOfWeek == DayOfWeek.Saturday || orderTime.DayOfWeek == DayOfWeek.Sunday;
        // An hour below 17 counts as lunch, so 16:59 is lunch and 17:00 is dinner.
        var isLunch = orderTime.Hour < 17;
        var limit = option.TableTimeDefaultMinutes;
        if (!isWeekend && isLunch && option.TableTimeWeekdayLunch > 0) limit = option.TableTimeWeekdayLunch;
        else if (!isWeekend && !isLunch && option.TableTimeWeekdayDinner > 0) limit = option.TableTimeWeekdayDinner;
        else if (isWeekend && isLunch && option.TableTimeWeekendLunch > 0) limit = option.TableTimeWeekendLunch;
        else if (isWeekend && !isLunch && option.TableTimeWeekendDinner > 0) limit = option.TableTimeWeekendDinner;
        return limit > 0 ? limit : option.TableTimeDefaultMinutes;
    }

    /// <summary>
    /// Tries the exact "yyyy-MM-dd HH:mm:ss" form first and then a general invariant-culture parse.
    /// It returns null for blank text or when both parses fail, and each caller then falls back to
    /// DateTime.Now.
    /// </summary>
    private static DateTime? ParseOrderCreated(string created)
    {
        if (string.IsNullOrWhiteSpace(created))
        {
            return null;
        }

        if (DateTime.TryParseExact(created, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
        {
            return dt;
        }

        return DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fallback)
            ? fallback
            : null;
    }
    /// <summary>
    /// Prints the money block for an unpaid order: a rule, the shared subtotal lines, and the grand
    /// total in bold 4-square text aligned right. The empty tax-data argument makes the shared
    /// details print a single Service Tax row. Both the rounding line and the large total are
    /// derived by OrderCalc from AmountDue.
    /// </summary>
    public static void PrintSubtotalFromOrder(EscPosBuilder cmd, PosOrder order, decimal serviceChargeRate)
    {
        cmd.Align("center").Line(PrinterFormat.GetHorizontalLine(true));
        cmd.Newline();
        PrintSubtotalCommonDetails(
            cmd,
            order.AmountSubtotal,
            order.AmountDis,
            order.DiscountData,
            order.AmountTax,
            "",
            order.AmountServiceCharge,
            serviceChargeRate,
            OrderCalc.GetRoundingAmount(order.AmountDue));

        cmd.Newline();
        cmd.Bold(true);
        cmd.Raw(EscPosCommands.Txt4Square);
        cmd.Align("right").Line(PrinterFormat.FormatAmount(OrderCalc.GetRoundedDue(order.AmountDue), true));
        cmd.Raw(EscPosCommands.TxtNormal);
        cmd.Bold(false);
        cmd.Newline();
    }
    /// <summary>
    /// Prints the same block for a completed sale, but it passes the sale's per-rate TaxData and
    /// takes the grand total from RoundedDue rounded to two places. Payment lines come after the
    /// total: the tendered amount under the sale's Type label, an optional voucher line, and the
    /// change.
    /// </summary>
    public static void PrintSubtotalFromSale(EscPosBuilder cmd, PosSale sale, decimal serviceChargeRate)
    {
        cmd.Align("center").Line(PrinterFormat.GetHorizontalLine(true));
        cmd.Newline();
        PrintSubtotalCommonDetails(
            cmd,
            sale.AmountSubtotal,
            sale.AmountDis,
            sale.DiscountData,
            sale.AmountTax,
            sale.TaxData,
            sale.AmountServiceCharge,
            serviceChargeRate,
            OrderCalc.GetRoundingAmount(sale.AmountDue));

        var grandTotal = decimal.Round(sale.RoundedDue, 2, MidpointRounding.AwayFromZero);
        cmd.Newline();
        cmd.Bold(true);
        cmd.Raw(EscPosCommands.Txt4Square);
        cmd.Align("right").Line(PrinterFormat.FormatAmount(grandTotal, true));
        cmd.Raw(EscPosCommands.TxtNormal);
        cmd.Bold(false);
        cmd.Newline();

        PrinterFormat.PrintLabelPrice(cmd, sale.Type, sale.AmountTendered);
        if (sale.AmountVoucher > 0m)
        {
            // A voucher line appears only for a positive voucher amount. It is labelled "Voucher"
            // when VoucherLabel is blank.
            PrinterFormat.PrintLabelPrice(cmd, string.IsNullOrWhiteSpace(sale.VoucherLabel) ? "Voucher" : sale.VoucherLabel, sale.AmountVoucher);
        }
        PrinterFormat.PrintLabelPrice(cmd, "Change", sale.ChangeDue);
    }

    /// <summary>
    /// Prints the lines shared between the rule and the grand total. Subtotal is always printed.
    /// Discount (with its breakdown and a Total row), tax, service charge and rounding each print
    /// only when their amount calls for it.
    /// </summary>
    private static void PrintSubtotalCommonDetails(
        EscPosBuilder cmd,
        decimal subtotal,
        decimal amountDis,
        IReadOnlyList<PosDiscount> discountData,
        decimal amountTax,
        string taxData,
        decimal amountServiceCharge,
        decimal serviceChargeRate,
        decimal rounding)
    {
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = "Subtotal", Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(subtotal, true), Align = "RIGHT", Width = 0.5 }
        }, bold: false);

        // The discount group appears only for a positive discount. Its Total row is the subtotal
        // minus the discount, so 50.00 - 5.00 prints 45.00.
        if (amountDis > 0m)
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = "Discount", Align = "LEFT", Width = 0.5 },
                new PrinterFormat.LabelCell { Text = "(" + PrinterFormat.FormatAmount(amountDis, true) + ")", Align = "RIGHT", Width = 0.5 }
            }, bold: false);
            foreach (var disc in discountData)
            {
                // 点数抵现不是折扣，小票不单列一行。
                if (disc.Name == "RewardsPoints")
                {
                    continue;
                }
                // DisType "0" marks a percentage, and any other value marks an amount in RM. A
                // 10-percent rule therefore prints "  - Name (10%)", and a fixed one prints "  -
                // Name (10RM)".
                var unit = disc.DisType == "0" ? "%" : "RM";
                PrinterFormat.PrintLabelValue(cmd, new[]
                {
                    new PrinterFormat.LabelCell { Text = $"  - {disc.Name} ({disc.DisValue}{unit})", Align = "LEFT", Width = 0.5 },
                    new PrinterFormat.LabelCell { Text = "(" + PrinterFormat.FormatAmount(disc.AmountDis, false) + ")", Align = "RIGHT", Width = 0.5 }
                }, bold: false);
            }
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = "Total", Align = "LEFT", Width = 0.5 },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(subtotal - amountDis, true), Align = "RIGHT", Width = 0.5 }
            }, bold: false);
        }

        // Without a breakdown string, a single Service Tax row shows the whole tax. With one, each
        // ";"-separated "percent,amount" entry becomes its own row, so "6,1.20;8,3.40" prints
        // Service Tax@6% 1.20 and Service Tax@8% 3.40. Entries with fewer than two parts, with
        // numbers that fail to parse, or with a zero or negative percent or amount are skipped and
        // never appear.
        if (amountTax > 0m && string.IsNullOrEmpty(taxData))
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = "Service Tax", Align = "LEFT" },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(amountTax, true), Align = "RIGHT" }
            }, bold: false);
        }
        else if (amountTax > 0m && !string.IsNullOrEmpty(taxData))
        {
            foreach (var taxItem in taxData.Split(';'))
            {
                var parts = taxItem.Split(',');
                if (parts.Length < 2)
                {
                    continue;
                }

                if (!decimal.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var pct))
                {
                    continue;
                }

                if (!decimal.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var amt))
                {
                    continue;
                }

                if (pct <= 0m || amt <= 0m)
                {
                    continue;
                }

                PrinterFormat.PrintLabelValue(cmd, new[]
                {
                    new PrinterFormat.LabelCell { Text = $"Service Tax@{pct}%", Align = "LEFT", Width = 0.5 },
                    new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(amt, true), Align = "RIGHT", Width = 0.5 }
                }, bold: false);
            }
        }

        // The rate is printed as given, so 10 prints "Service Charge@10%". The charge amount is
        // not recomputed from the rate.
        if (amountServiceCharge > 0m)
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = $"Service Charge@{serviceChargeRate}%", Align = "LEFT", Width = 0.5 },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(amountServiceCharge, true), Align = "RIGHT", Width = 0.5 }
            }, bold: false);
        }

        // Rounding can be negative or positive, and only zero hides the row.
        if (rounding != 0m)
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = "Rounding", Align = "LEFT", Width = 0.5 },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(rounding, true), Align = "RIGHT", Width = 0.5 }
            }, bold: false);
        }
    }

    /// <summary>
    /// Smooth-font form of a count line. The name and count print in 4-square size: as a two-column
    /// label on kitchen or bar slips, and as a single line with a "[ ]" tick box elsewhere. Child
    /// lines follow at double height with "- " prefixes. The size then returns to normal, and a
    /// 48-dash rule closes the item. Addons are filtered by place the same way as in
    /// PrintItemsWithCount.
    /// </summary>
    private static void PrintSmoothCountItem(
        EscPosBuilder cmd,
        PosOrderItem orderItem,
        int itemCount,
        IReadOnlyList<MenuItem> menus,
        int placeId,
        bool isKitchenOrBar)
    {
        cmd.Raw(EscPosCommands.Txt4Square);
        if (isKitchenOrBar)
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = orderItem.Name, Align = "LEFT", Width = 0.75 },
                new PrinterFormat.LabelCell { Text = $"X{itemCount}", Align = "RIGHT", Width = 0.25 }
            }, bold: false, big: true);
        }
        else
        {
            // A fixed run of spaces separates the name from the tick box. Long names are neither
            // cut nor wrapped here.
            cmd.Align("left").Line($"{orderItem.Name}          [ ] X{itemCount}");
        }
        // Child lines print at double height until the TxtNormal at the end of the method.
        cmd.Raw(EscPosCommands.Txt2Height);
        PrintChildPairs(cmd, orderItem.Selections, "", dashed: true);
        PrintChildPairs(cmd, orderItem.Flavors, "", dashed: true);
        foreach (var addon in (orderItem.Addons ?? new List<PosOrderAddonItem>()).Where(a => a.Count != 0))
        {
            var menu = KitchenPrintRouter.FindMenuItem(menus, addon.ItemId);
            // 同 PrintItemsWithCount：placeId == 1 为前台，不过滤；否则仅打印本区域的 addon。
            if (placeId != EnumPlaceId.Cashier
                && (menu == null || menu.PlaceId != placeId))
            {
                continue;
            }
            cmd.Align("left").Line($"- {addon.Name} {addon.Count}");
        }

        if (!string.IsNullOrWhiteSpace(orderItem.Option) && orderItem.Option != "None")
        {
            cmd.Align("left").Line("- " + orderItem.Option);
        }

        if (!string.IsNullOrWhiteSpace(orderItem.Memo))
        {
            cmd.Align("left").Line("- " + orderItem.Memo);
        }

        cmd.Raw(EscPosCommands.TxtNormal);
        // The rule is a fixed 48 characters rather than PrinterFormat's horizontal line.
        cmd.Line(new string('-', 48));
    }

    /// <summary>
    /// Parses a ";"-separated list of "name,quantity" pairs and prints one line for each pair with
    /// a positive quantity. With raw "Spicy,1;No ice,0", only childPrefix plus "&gt;&gt; Spicy 1"
    /// is printed, or "- Spicy 1" in dashed mode. Pairs with no comma or with a quantity that fails
    /// to parse are skipped. The quantity is printed as its original text, so "1.0" stays "1.0".
    /// </summary>
    private static void PrintChildPairs(EscPosBuilder cmd, string? raw, string childPrefix, bool dashed = false)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        foreach (var pair in raw.Split(';'))
        {
            // Only the first two comma-separated parts are used, and any further parts are
            // ignored.
            var parts = pair.Split(',');
            if (parts.Length < 2)
            {
                continue;
            }

            if (!decimal.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var qty))
            {
                continue;
            }

            if (qty <= 0m)
            {
                continue;
            }

            var line = dashed
                ? "- " + parts[0] + " " + parts[1]
                : $"{childPrefix}>> {parts[0]} {parts[1]}";
            cmd.Align("left").Line(line);
        }
    }
    /// <summary>
    /// Starts the end-of-day report with left-aligned fixed titles, the branch and company names,
    /// the shop code and the date. It ends with the SALES SUMMARY heading between two rules.
    /// </summary>
    public static void PrintSummaryHeaderSection(
        EscPosBuilder cmd,
        string branchName,
        string companyName,
        string dateText,
        int branchSn)
    {
        // The shop code is "S" plus the branch serial padded to three digits, so 7 becomes S007. A
        // serial of 1234 stays S1234 because PadLeft does not cut.
        var shop = "S" + branchSn.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3, '0');
        cmd
            .Align("left")
            .Line("*** EOD Report ***")
            .Line(branchName)
            .Line(companyName)
            .Line("Shop: " + shop)
            .Line("Terminal No.: 001")
            .Line("Date: " + dateText)
            .Line("Title: Day Sales Summary")
            .Line(PrinterFormat.GetHorizontalLine(true))
            .Line("[SALES SUMMARY]")
            .Line(PrinterFormat.GetHorizontalLine(true));
    }
    /// <summary>
    /// SST 行：qty 右对齐 3 位，TAX 列 6 位（"SV" + pct 后补齐），金额右对齐。
    /// pct 直接输出原值，不补 ".00"。
    /// </summary>
    public static void PrintSummaryTaxSection(EscPosBuilder cmd, PaySummaryResult data)
    {
        // Each tax row's taxable total is recomputed from its SST and rate, so SST 6.00 at 6
        // percent gives 6.00 / 0.06 = 100.00. Rows with a zero rate keep their own Total. Both
        // results are rounded with Money.Round2.
        var taxRows = data.Payment.TaxData.Select(tax =>
        {
            var taxablePct = tax.SstP;
            var calculatedTaxable = taxablePct > 0
                ? PellaVex.Helpers.Money.Round2(tax.Sst / (taxablePct / 100m))
                : PellaVex.Helpers.Money.Round2(tax.Total);
            return new PaySummaryTaxRow
            {
                SstP = tax.SstP,
                Sst = tax.Sst,
                Count = tax.Count,
                Total = calculatedTaxable
            };
        }).ToList();

        var totalAmount = taxRows.Sum(t => t.Total);
        var totalSst = taxRows.Sum(t => t.Sst);
        var totalCount = taxRows.Sum(t => t.Count);

        // paymentDueAmount is the rounded amount due less tax and service charge, which is the
        // figure the table is made to add up to. Any gap against the recomputed totals is added to
        // the first zero-rate row, or to the last row when there is none, and the grand total
        // becomes paymentDueAmount. For example, 106.05 due with 6.00 tax and no charge gives
        // 100.05, so rows summing to 100.00 leave 0.05 to absorb.
        var paymentDueAmount = PellaVex.Helpers.Money.Round2(data.Payment.RoundedAmountDue - data.Payment.Tax - data.Payment.ServiceCharge);
        var roundingDeduction = PellaVex.Helpers.Money.Round2(paymentDueAmount - totalAmount);
        if (taxRows.Count > 0 && roundingDeduction != 0m)
        {
            var zeroTaxIndex = taxRows.FindIndex(t => t.SstP == 0m);
            var targetRow = zeroTaxIndex >= 0 ? taxRows[zeroTaxIndex] : taxRows[^1];
            targetRow.Total = PellaVex.Helpers.Money.Round2(targetRow.Total + roundingDeduction);
            totalAmount = paymentDueAmount;
        }

        cmd.Newline()
            .Align("left")
            .Line("[TAX SUMMARY]")
            .Line("QTY TAX     TOTAL       SST     AVG%")
            .Line(PrinterFormat.GetHorizontalLine(true));
        foreach (var tax in taxRows)
        {
            // Each row uses fixed-width columns: the count padded to 3 characters, two spaces, the
            // "SV"-plus-rate label padded to 6, the total to 10, the SST to 8 and the share to 7,
            // with single spaces between them. A rate of 6 prints "SV6   ", while 6.00 keeps its
            // decimal scale and prints "SV6.00". Labels longer than six characters push the
            // following columns to the right.
            var countStr = tax.Count.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3);
            var taxLabel = ("SV" + tax.SstP.ToString(System.Globalization.CultureInfo.InvariantCulture)).PadRight(6);
            var totalStr = PrinterFormat.FormatAmount(tax.Total, true).PadLeft(10);
            var sstStr = PrinterFormat.FormatAmount(tax.Sst, true).PadLeft(8);
            // Each row's share is its total divided by the grand total, shown as a percentage with
            // two places. A zero or negative grand total shows 0.00%.
            var avgStr = totalAmount > 0
                ? (tax.Total / totalAmount * 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : "0.00%";
            cmd.Line(
                countStr + "  " +                       // qty + gap
                taxLabel +                                // tax label padded
                totalStr + " " +                          // total right-aligned
                sstStr + " " +                            // sst right-aligned
                avgStr.PadLeft(7));                       // avg right-aligned
        }

        cmd.Line(PrinterFormat.GetHorizontalLine(true));
        // The totals row leaves the label and share columns blank.
        cmd.Line(
            totalCount.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3) + "  " +
            "".PadRight(6) +
            PrinterFormat.FormatAmount(totalAmount, true).PadLeft(10) + " " +
            PrinterFormat.FormatAmount(totalSst, true).PadLeft(8));
        // The average per check divides the table's total by Payment.Count, and prints 0.00 when
        // there are no checks.
        var avg = data.Payment.Count > 0
            ? (totalAmount / data.Payment.Count).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : "0.00";
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = "AVERAGE / CHECK(S)", Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = avg, Align = "RIGHT", Width = 0.5 }
        }, bold: false);
    }
    /// <summary>
    /// Prints the dine-in and sold counts and amounts, each with its share of totalAmount, followed
    /// by the check count, totalAmount and the average per check. Shares are computed against
    /// totalAmount as passed in, and a zero or negative total prints 0.00% for both.
    /// </summary>
    public static void PrintSummaryServiceSection(
        EscPosBuilder cmd,
        PaySummaryResult data,
        decimal totalAmount)
    {
        var service = data.ServiceSummary;
        var dineInPct = totalAmount > 0m ? service.DineInAmount / totalAmount * 100m : 0m;
        var soldPct = totalAmount > 0m ? service.SoldAmount / totalAmount * 100m : 0m;
        cmd.Newline()
            .Align("left")
            .Line("[SERVICES SUMMARY]")
            .Line("BIL SERVICES        PAX(S)   TOTAL   AVG%")
            .Line(PrinterFormat.GetHorizontalLine(true))
            .Line($"{service.DineInCount} DINE IN  {PrinterFormat.FormatAmount(service.DineInAmount, true)}  {dineInPct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}%")
            .Line($"{service.SoldCount} SOLD  {PrinterFormat.FormatAmount(service.SoldAmount, true)}  {soldPct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}%")
            .Line(PrinterFormat.GetHorizontalLine(true))
            .Line($"{data.Payment.Count}     0    {PrinterFormat.FormatAmount(totalAmount, true)}");
        // Computes the same average as the tax section, but it divides whichever total the caller
        // passed in.
        var avg = data.Payment.Count > 0
            ? (totalAmount / data.Payment.Count).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : "0.00";
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = "AVERAGE / CHECK(S)", Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = avg, Align = "RIGHT", Width = 0.5 }
        }, bold: false);
    }
    /// <summary>
    /// Prints one payment breakdown under a bracketed title: cash, credit and e-cash rows, the
    /// e-cash details, the voucher rows, and then a rule with the total count and the rounded
    /// amount due.
    /// </summary>
    public static void PrintSummaryPaymentSection(EscPosBuilder cmd, string title, PaySummaryPayment data)
    {
        cmd.Newline().Line("[" + title + "]");
        var rounded = data.RoundedAmountDue;
        var cashAmount = data.RoundedCash;
        var creditAmount = data.RoundedCard;
        var eCashAmount = data.RoundedECash;
        var voucherAmount = data.Voucher;

        // Any difference between the rounded amount due and the sum of cash, card, e-cash and
        // voucher amounts is added to the credit row, so the rows add up to the printed total.
        // Differences below half a cent are dropped. For example, 100.00 due with 50.00 cash,
        // 30.00 card and 19.95 e-cash makes credit print 30.05.
        var totalSum = cashAmount + creditAmount + eCashAmount + voucherAmount;
        var diff = rounded - totalSum;
        if (Math.Abs(diff) < 0.005m) diff = 0m;
        creditAmount += diff;

        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = data.CountCash + " CASH", Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(cashAmount, true), Align = "RIGHT", Width = 0.5 }
        }, bold: false);
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = data.CountCard + " CREDIT", Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(creditAmount, true), Align = "RIGHT", Width = 0.5 }
        }, bold: false);
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = data.CountECash + " E-CASH", Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(eCashAmount, true), Align = "RIGHT", Width = 0.5 }
        }, bold: false);
        // E-cash details follow as indented rows showing count, type and amount. They are not
        // added into any total here.
        foreach (var row in data.ECashDetails)
        {
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = "  - " + row.Count + " " + row.Type, Align = "LEFT", Width = 0.5 },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(row.Amount, true), Align = "RIGHT", Width = 0.5 }
            }, bold: false);
        }
        var voucherCount = 0;
        // When any of the four voucher kinds has a positive amount, each positive kind gets its
        // own row and its count is added to voucherCount. Otherwise a single VOUCHERS row with
        // CountVoucher and the Voucher amount is printed, and only when that count is positive.
        if (data.VoucherVoucher > 0m || data.VoucherEVoucher > 0m || data.VoucherPoint > 0m || data.VoucherWct > 0m)
        {
            if (data.VoucherVoucher > 0m)
            {
                voucherCount += data.CountVoucherVoucher;
                PrinterFormat.PrintLabelValue(cmd, new[]
                {
                    new PrinterFormat.LabelCell { Text = $"{data.CountVoucherVoucher} CASH VOUCHER", Align = "LEFT", Width = 0.5 },
                    new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(data.VoucherVoucher, true), Align = "RIGHT", Width = 0.5 }
                }, bold: false);
            }
            if (data.VoucherEVoucher > 0m)
            {
                voucherCount += data.CountVoucherEVoucher;
                PrinterFormat.PrintLabelValue(cmd, new[]
                {
                    new PrinterFormat.LabelCell { Text = $"{data.CountVoucherEVoucher} E-VOUCHER", Align = "LEFT", Width = 0.5 },
                    new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(data.VoucherEVoucher, true), Align = "RIGHT", Width = 0.5 }
                }, bold: false);
            }
            if (data.VoucherPoint > 0m)
            {
                voucherCount += data.CountVoucherPoint;
                PrinterFormat.PrintLabelValue(cmd, new[]
                {
                    new PrinterFormat.LabelCell { Text = $"{data.CountVoucherPoint} POINT", Align = "LEFT", Width = 0.5 },
                    new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(data.VoucherPoint, true), Align = "RIGHT", Width = 0.5 }
                }, bold: false);
            }
            if (data.VoucherWct > 0m)
            {
                voucherCount += data.CountVoucherWct;
                PrinterFormat.PrintLabelValue(cmd, new[]
                {
                    new PrinterFormat.LabelCell { Text = $"{data.CountVoucherWct} WCT VOUCHER", Align = "LEFT", Width = 0.5 },
                    new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(data.VoucherWct, true), Align = "RIGHT", Width = 0.5 }
                }, bold: false);
            }
        }
        else if (data.CountVoucher > 0)
        {
            voucherCount = data.CountVoucher;
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = data.CountVoucher + " VOUCHERS", Align = "LEFT", Width = 0.5 },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(voucherAmount, true), Align = "RIGHT", Width = 0.5 }
            }, bold: false);
        }
        // The footer count adds the cash, card and e-cash counts to the voucher count chosen
        // above. E-cash detail counts are not added a second time.
        var count = data.CountCash + data.CountCard + data.CountECash + voucherCount;
        cmd.Line(PrinterFormat.GetHorizontalLine(true));
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture), Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(rounded, true), Align = "RIGHT", Width = 0.5 }
        }, bold: false);
    }
    /// <summary>
    /// Lists each discount that has a positive count as "count   name" with its amount, followed by
    /// a rule and a totals row. The count total sums only the listed rows. The amount total is the
    /// totalAmount passed in, not a sum of the rows.
    /// </summary>
    public static void PrintDiscountSummarySection(
        EscPosBuilder cmd,
        IReadOnlyList<(int Count, decimal Amount, string Name)> items,
        decimal totalAmount)
    {
        var total = 0;
        foreach (var (count, amount, name) in items)
        {
            if (count <= 0)
            {
                continue;
            }
            total += count;
            PrinterFormat.PrintLabelValue(cmd, new[]
            {
                new PrinterFormat.LabelCell { Text = $"{count}   {name}", Align = "LEFT", Width = 0.5 },
                new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(amount, true), Align = "RIGHT", Width = 0.5 }
            }, bold: false);
        }
        cmd.Line(PrinterFormat.GetHorizontalLine(true));
        PrinterFormat.PrintLabelValue(cmd, new[]
        {
            new PrinterFormat.LabelCell { Text = total.ToString(System.Globalization.CultureInfo.InvariantCulture), Align = "LEFT", Width = 0.5 },
            new PrinterFormat.LabelCell { Text = PrinterFormat.FormatAmount(totalAmount, true), Align = "RIGHT", Width = 0.5 }
        }, bold: false);
    }
    public static void PrintSummaryFooterSection(EscPosBuilder cmd, string printedBy, string printedAt)
    {
        // Closes the report with a rule, a right-aligned fixed 0.00 line, the end banner, the
        // printed time and the printedBy text. AppendBottomBlank then feeds five blank lines, and
        // Cut, which has to stay last, ends the job.
        cmd.Line(PrinterFormat.GetHorizontalLine(true))
            .Align("right")
            .Line("0.00")
            .Newline()
            .Align("center")
            .Line("*** END OF REPORT ***")
            .Line("Printed on " + printedAt)
            .Line("By " + printedBy);
        AppendBottomBlank(cmd);
        cmd.Cut();
    }

    /// <summary>
    /// 把 Phone / Restaurant Note / Delivery Instruction 三行输出到订单小票；外卖单不打印 Phone。
    /// </summary>
    public static void PrintOrderSlipPreOrderInfo(EscPosBuilder cmd, bool isDelivery, OrderSlipExtra extra)
    {
        // Each field is trimmed, and a blank or null field is skipped. The lines print centred in
        // a fixed order: phone, note, instruction.
        var phone = FirstNonEmpty(extra.Phone);
        var noteField = FirstNonEmpty(extra.RestaurantNote);
        var deliveryField = FirstNonEmpty(extra.DeliveryInstruction);

        if (!isDelivery && phone.Length > 0)
        {
            cmd.Align("center").Line("Phone: " + phone);
        }
        if (noteField.Length > 0)
        {
            cmd.Align("center").Line("Restaurant Note: " + noteField);
        }
        if (deliveryField.Length > 0)
        {
            cmd.Align("center").Line("Delivery Instruction: " + deliveryField);
        }
    }

    /// <summary>返回第一个非空白字段（已 Trim）；都为空时返回空字符串。</summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        // With several values, the first non-blank one wins, so (null, " ", " A ") gives "A". Each
        // call in this class passes a single value, so in practice it returns the trimmed value or
        // an empty string.
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return "";
    }

    /// <summary>
    /// 这些支行打印时不再额外插空行（减少纸长）。
    /// </summary>
    private static readonly int[] RemoveNewLineBranches = { 7, 8, 23, 24, 26, 32 };
}
