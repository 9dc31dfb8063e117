/*
 * Edits the opening float on a PosCashup, one denomination count at a time. Each entry is written
 * straight onto the cashup, and Recalc then sums all counts through CashupDayService into
 * OpenAmountCash and refreshes every text binding. The constructor calls Recalc, so OpenAmountCash
 * is replaced from the counts as soon as the popup opens. Prompts go through the view-supplied
 * PromptNumber; while it is unset, edits do nothing.
 */
using System;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels
{
    /// <summary>
    /// Opening-cash denomination entry popup.
    /// </summary>
    public sealed class CashupOpenViewModel : ViewModelBase
    {
        /// <summary>
        /// Replaced by the constructor's Recalc.
        /// </summary>
        public string OpenAmountText { get; private set; } = Money.FormatRm(0m);

        public CashupOpenViewModel(PosCashup cashup)
        {
            Cashup = cashup;
            EditDenomCommand = new RelayCommand<string>(EditDenom);
            Recalc();
        }

        public PosCashup Cashup { get; }

        public Func<string, decimal?>? PromptNumber { get; set; }

        public RelayCommand<string> EditDenomCommand { get; }

        public string Open5CentText => FormatCount(Cashup.Open5Cent, 0.05m);

        public string Open10CentText => FormatCount(Cashup.Open10Cent, 0.10m);

        public string Open20CentText => FormatCount(Cashup.Open20Cent, 0.20m);

        public string Open50CentText => FormatCount(Cashup.Open50Cent, 0.50m);

        public string Open1RmText => FormatCount(Cashup.Open1Rm, 1m);

        public string Open5RmText => FormatCount(Cashup.Open5Rm, 5m);

        public string Open10RmText => FormatCount(Cashup.Open10Rm, 10m);

        public string Open20RmText => FormatCount(Cashup.Open20Rm, 20m);

        public string Open50RmText => FormatCount(Cashup.Open50Rm, 50m);

        public string Open100RmText => FormatCount(Cashup.Open100Rm, 100m);

        /// <summary>
        /// Writes OpenAmountCash on the shared cashup, which the close screen later reads as its
        /// opening cash.
        /// </summary>
        public void Recalc()
        {
            Cashup.OpenAmountCash = CashupDayService.SumOpenAmount(Cashup);
            OpenAmountText = Money.FormatRm(Cashup.OpenAmountCash);
            RaisePropertyChanged(nameof(OpenAmountText));
            RaisePropertyChanged(nameof(Open5CentText));
            RaisePropertyChanged(nameof(Open10CentText));
            RaisePropertyChanged(nameof(Open20CentText));
            RaisePropertyChanged(nameof(Open50CentText));
            RaisePropertyChanged(nameof(Open1RmText));
            RaisePropertyChanged(nameof(Open5RmText));
            RaisePropertyChanged(nameof(Open10RmText));
            RaisePropertyChanged(nameof(Open20RmText));
            RaisePropertyChanged(nameof(Open50RmText));
            RaisePropertyChanged(nameof(Open100RmText));
        }

        /// <summary>
        /// The key is both the prompt title and the denomination label. The decimal-to-int cast
        /// truncates. An unknown key changes no count but still recalculates.
        /// </summary>
        private void EditDenom(string? key)
        {
            var value = PromptNumber?.Invoke(key ?? "Count");
            if (value == null)
                return;

            var count = (int)value.Value;
            switch (key)
            {
                case "5c": Cashup.Open5Cent = count; break;
                case "10c": Cashup.Open10Cent = count; break;
                case "20c": Cashup.Open20Cent = count; break;
                case "50c": Cashup.Open50Cent = count; break;
                case "1": Cashup.Open1Rm = count; break;
                case "5": Cashup.Open5Rm = count; break;
                case "10": Cashup.Open10Rm = count; break;
                case "20": Cashup.Open20Rm = count; break;
                case "50": Cashup.Open50Rm = count; break;
                case "100": Cashup.Open100Rm = count; break;
            }

            Recalc();
        }

        /// <summary>
        /// For example, 4 pieces at 5 give "× 4 = " followed by 20 formatted through
        /// Money.FormatRm.
        /// </summary>
        private static string FormatCount(int count, decimal unit)
            => $"× {count} = {Money.FormatRm(count * unit)}";
    }
}
