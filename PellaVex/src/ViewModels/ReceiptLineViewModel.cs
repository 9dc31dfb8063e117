/*
 * Turns one order item into fixed, display-ready receipt text for a single line. The constructor
 * reads the item once and copies what it needs into read-only properties, so later changes to the
 * item do not show up here. Amount and chips come from the two static helpers, and summary text
 * comes from OrderService.
 */
using System.Collections.Generic;
using System.Linq;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels
{
    public sealed class ReceiptLineViewModel : ViewModelBase
    {
        public ReceiptLineViewModel(PosOrderItem item)
        {
            Item = item;
            Line = item.Line;
            IsUnconfirmed = OrderConfirmUi.IsUnconfirmedLine(item.Line);
            Name = item.Name;
            Option = item.Option ?? "";
            Memo = item.Memo ?? "";
            Count = item.Count;
            // The quantity is shown only when Individual is not 1 and the item is not a delivery
            // fee.
            ShowQty = item.Individual != 1 && !DeliveryFee.IsDeliveryFee(item);
            UnitPriceText = Money.FormatRm(item.PriceNet);
            AmountText = Money.FormatRm(GetPriceWithPrivateAddons(item));
            Chips = BuildChips(item);
            HasChips = Chips.Count > 0;
            HasOption = !string.IsNullOrWhiteSpace(Option);
            HasMemo = !string.IsNullOrWhiteSpace(Memo);
            Summary = OrderService.BuildLineSummary(item);
            HasSummary = !string.IsNullOrWhiteSpace(Summary);
        }

        public PosOrderItem Item { get; }
        public int Line { get; }
        public bool IsUnconfirmed { get; }
        public string Name { get; }
        public string Option { get; }
        public bool HasOption { get; }
        public string Memo { get; }
        public bool HasMemo { get; }
        public string Summary { get; }
        public bool HasSummary { get; }
        public IReadOnlyList<string> Chips { get; }
        public bool HasChips { get; }
        public int Count { get; }
        public bool ShowQty { get; }
        public string UnitPriceText { get; }
        public string AmountText { get; }

        /// <summary>
        /// The line total is PriceNet times Count, with Count clamped at zero, plus each addon's
        /// PriceNet times its own unclamped Count; for example, 5 × 2 plus an addon of 1.5 × 2
        /// gives 13.
        /// </summary>
        public static decimal GetPriceWithPrivateAddons(PosOrderItem item)
        {
            var total = item.PriceNet * System.Math.Max(item.Count, 0);
            if (item.Addons != null)
            {
                foreach (var a in item.Addons)
                    total += a.PriceNet * a.Count;
            }
            return total;
        }

        /// <summary>
        /// Chips come in a fixed order: addons first, then Selections, then Flavors. Each chip
        /// reads "name quantity", and only positive quantities are kept.
        /// </summary>
        private static List<string> BuildChips(PosOrderItem item)
        {
            var list = new List<string>();
            if (item.Addons != null)
            {
                foreach (var a in item.Addons.Where(a => a.Count > 0))
                    list.Add($"{a.Name} {a.Count}");
            }
            if (!string.IsNullOrWhiteSpace(item.Selections))
            {
                // Selections is a list of "name,qty" pairs separated by ';'. Fields after the
                // second are ignored, and entries with a missing or non-integer qty are skipped,
                // so "Rice,2;Egg,0" gives only "Rice 2".
                foreach (var part in item.Selections.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split(',');
                    if (kv.Length >= 2 && int.TryParse(kv[1], out var q) && q > 0)
                        list.Add($"{kv[0]} {q}");
                }
            }
            if (!string.IsNullOrWhiteSpace(item.Flavors))
            {
                // Flavors is parsed the same way as Selections.
                foreach (var part in item.Flavors.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split(',');
                    if (kv.Length >= 2 && int.TryParse(kv[1], out var q) && q > 0)
                        list.Add($"{kv[0]} {q}");
                }
            }
            return list;
        }
    }
}
