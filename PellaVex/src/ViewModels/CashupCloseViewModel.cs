/*
 * Runs a five-step close of a cash-up day: counting drawer coins and notes, entering non-cash
 * transaction counts per payment channel, entering the staff count, a review step and a completed
 * step. The constructor builds the non-cash rows, loads any saved draft for the day and computes
 * totals without saving. Each denomination or expense change recomputes drawer, net and over/short
 * amounts through CashupCloseCalc and saves the draft, so a reopened screen resumes where counting
 * stopped. Next can hold on step 1 or 2 when a mismatch prompt is answered Yes. Done writes the
 * closing totals into the cashup and raises RequestClose with true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using ConfirmDialog = PellaVex.Helpers.ConfirmDialog;
using MessageBox = System.Windows.MessageBox;

namespace PellaVex.ViewModels
{
    /// <summary>
    /// Five-step cash-up closing screen.
    /// </summary>
    public sealed class CashupCloseViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts at 1; Advance and GoBack keep it within 1..5.
        /// </summary>
        private int _step = 1;
        /// <summary>
        /// Piece counts per denomination; ApplyDraft writes these fields directly, while the public
        /// setters recalculate and save.
        /// </summary>
        private int _count5Cent;
        private int _count10Cent;
        private int _count20Cent;
        private int _count50Cent;
        private int _count1Rm;
        private int _count5Rm;
        private int _count10Rm;
        private int _count20Rm;
        private int _count50Rm;
        private int _count100Rm;
        /// <summary>
        /// Passed to CashupCloseCalc.OverShort together with NetCash and ReceivedCash.
        /// </summary>
        private decimal _expense;
        /// <summary>
        /// Not part of the draft, so a reopened screen starts with 0 staff and step 3 blocks Next
        /// until it is entered.
        /// </summary>
        private int _workingStaff;

        /// <summary>
        /// Filled once in the constructor: the 13 default channels in fixed order, then one row per
        /// delivery name. Rows with the same name share one draft entry.
        /// </summary>
        public ObservableCollection<NonCashCountRow> NonCashRows { get; } = new();

        /// <summary>
        /// Commands are created before the draft is applied, because RecalcCash and the Step setter
        /// refresh NextCommand.
        /// </summary>
        public CashupCloseViewModel(PosCashup cashup, SystemOption options, Branch branch,
            IReadOnlyList<PosSale> sales)
        {
            Cashup = cashup;
            // Type 0 means no opening float is counted, so OpenCash is 0 and NetCash gets no
            // opening amount. Only type 1 shows the row; other non-zero types still use the amount
            // but hide it.
            var isCounting = branch.DailyReportCashCountType != 0;
            OpenCash = isCounting ? cashup.OpenAmountCash : 0m;
            ShowOpenCash = branch.DailyReportCashCountType == 1;
            // Cash recorded by sales, rounded to 2 decimals; OverShort compares the counted result
            // against it.
            ReceivedCash = Money.Round2(cashup.AmountCash);
            ShowExpense = options.ShowDeadlineExpense;
            Cashless = options.Cashless;
            DayText = cashup.Day;
            DayShort = FormatDay(cashup.Day);
            ShowMiniMart = branch.ServiceType == "M";

            // Dictionary of channel name to sales count; TryGetValue leaves salesCount at 0 for a
            // channel with no sales.
            var counts = CashupCloseCalc.CountNonCash(sales);
            foreach (var name in DefaultNonCashNames())
            {
                counts.TryGetValue(name, out var salesCount);
                // Only "Credit Card" is tagged type1; every other default channel is type2.
                var type = name == "Credit Card" ? "type1" : "type2";
                NonCashRows.Add(new NonCashCountRow(name, salesCount, type));
            }

            // Delivery channels follow the defaults and are tagged type3.
            foreach (var name in ParseDeliveries(branch.Deliveries))
            {
                counts.TryGetValue(name, out var salesCount);
                NonCashRows.Add(new NonCashCountRow(name, salesCount, "type3"));
            }

            NextCommand = new RelayCommand(GoNextAsync, CanGoNext);
            BackCommand = new RelayCommand(GoBack);
            // Skip calls Advance directly, so it bypasses CanGoNext and the mismatch prompt.
            SkipCommand = new RelayCommand(Advance);
            DoneCommand = new RelayCommand(Complete);
            CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
            EditDenomCommand = new RelayCommand<string>(EditDenom);
            EditExpenseCommand = new RelayCommand(EditExpense);
            EditStaffCommand = new RelayCommand(EditStaff);
            EditNonCashCommand = new RelayCommand<NonCashCountRow>(EditNonCash);

            // The draft is keyed by day. ApplyDraft sets fields without saving, and persist:false
            // then computes totals and refreshes the bindings without rewriting the draft it just
            // loaded.
            var draft = ClosingCashDraftStore.Load(cashup.Day);
            ApplyDraft(draft);
            RecalcCash(persist: false);
        }

        public PosCashup Cashup { get; }

        public string DayText { get; }

        public string DayShort { get; }

        public bool ShowExpense { get; }

        public bool Cashless { get; }

        public bool ShowOpenCash { get; }

        public bool ShowMiniMart { get; }

        public decimal OpenCash { get; }

        public decimal ReceivedCash { get; }

        public decimal DrawerCash { get; private set; }

        public decimal NetCash { get; private set; }

        public decimal OverShort { get; private set; }

        /// <summary>
        /// Supplied by the view. It takes a prompt title and returns the entered number, or null on
        /// cancel. While it is unset, every edit command returns without changing anything.
        /// </summary>
        public Func<string, decimal?>? PromptNumber { get; set; }

        /// <summary>
        /// Raised with false by Cancel and with true by Done after ApplyToCashup.
        /// </summary>
        public event Action<bool>? RequestClose;

        /// <summary>
        /// The step-dependent properties and NextCommand are refreshed only when the value actually
        /// changes, because CanGoNext depends on the step.
        /// </summary>
        public int Step
        {
            get => _step;
            private set
            {
                if (!SetProperty(ref _step, value))
                    return;
                RaisePropertyChanged(nameof(IsStep1));
                RaisePropertyChanged(nameof(IsStep2));
                RaisePropertyChanged(nameof(IsStep3));
                RaisePropertyChanged(nameof(IsStep4));
                RaisePropertyChanged(nameof(IsStep5));
                RaisePropertyChanged(nameof(Step1Active));
                RaisePropertyChanged(nameof(Step2Active));
                RaisePropertyChanged(nameof(Step3Active));
                RaisePropertyChanged(nameof(Step4Active));
                RaisePropertyChanged(nameof(Step5Active));
                RaisePropertyChanged(nameof(StepTitle));
                RaisePropertyChanged(nameof(ShowBack));
                RaisePropertyChanged(nameof(ShowNext));
                RaisePropertyChanged(nameof(ShowSkip));
                RaisePropertyChanged(nameof(ShowDone));
                NextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsStep1 => Step == 1;

        public bool IsStep2 => Step == 2;

        public bool IsStep3 => Step == 3;

        public bool IsStep4 => Step == 4;

        public bool IsStep5 => Step == 5;

        /// <summary>
        /// Back is hidden on step 5, so nothing can be changed once the close is completed.
        /// </summary>
        public bool ShowBack => Step > 1 && Step < 5;

        public bool ShowNext => Step < 5;

        public bool ShowSkip => Step == 2;

        public bool ShowDone => Step == 5;

        public bool Step1Active => Step == 1;

        public bool Step2Active => Step == 2;

        public bool Step3Active => Step == 3;

        public bool Step4Active => Step == 4;

        public bool Step5Active => Step == 5;

        public string StepTitle => Step switch
        {
            1 => "STEP1, PLEASE ENTER FINAL CASH",
            2 => "STEP2, PLEASE ENTER NON-CASH COUNT",
            3 => "STEP3, HOW MANY PEOPLE WORKED TODAY?",
            4 => "STEP4, PLEASE CHECK THAT ALL SETTLEMENT DETAILS ARE CORRECT.",
            _ => "STEP5, COMPLETED"
        };

        /// <summary>
        /// The setter does not compare values, so setting the same count still recalculates and
        /// saves. RecalcCash refreshes the derived text properties but not this property.
        /// </summary>
        public int Count5Cent
        {
            get => _count5Cent;
            set
            {
                _count5Cent = value;
                RecalcCash(persist: true);
            }
        }

        public int Count10Cent
        {
            get => _count10Cent;
            set
            {
                _count10Cent = value;
                RecalcCash(persist: true);
            }
        }

        public int Count20Cent
        {
            get => _count20Cent;
            set
            {
                _count20Cent = value;
                RecalcCash(persist: true);
            }
        }

        public int Count50Cent
        {
            get => _count50Cent;
            set
            {
                _count50Cent = value;
                RecalcCash(persist: true);
            }
        }

        public int Count1Rm
        {
            get => _count1Rm;
            set
            {
                _count1Rm = value;
                RecalcCash(persist: true);
            }
        }

        public int Count5Rm
        {
            get => _count5Rm;
            set
            {
                _count5Rm = value;
                RecalcCash(persist: true);
            }
        }

        public int Count10Rm
        {
            get => _count10Rm;
            set
            {
                _count10Rm = value;
                RecalcCash(persist: true);
            }
        }

        public int Count20Rm
        {
            get => _count20Rm;
            set
            {
                _count20Rm = value;
                RecalcCash(persist: true);
            }
        }

        public int Count50Rm
        {
            get => _count50Rm;
            set
            {
                _count50Rm = value;
                RecalcCash(persist: true);
            }
        }

        public int Count100Rm
        {
            get => _count100Rm;
            set
            {
                _count100Rm = value;
                RecalcCash(persist: true);
            }
        }

        public decimal Expense
        {
            get => _expense;
            set
            {
                _expense = value;
                RecalcCash(persist: true);
            }
        }

        /// <summary>
        /// A change refreshes Next because step 3 requires a value above 0.
        /// </summary>
        public int WorkingStaff
        {
            get => _workingStaff;
            set
            {
                if (SetProperty(ref _workingStaff, value))
                {
                    NextCommand.RaiseCanExecuteChanged();
                    RaisePropertyChanged(nameof(WorkingStaffText));
                }
            }
        }

        /// <summary>
        /// For example, 3 pieces at 0.20 give "× 3 = " followed by 0.60 formatted through
        /// Money.FormatRm.
        /// </summary>
        public string Count5CentText => FormatCount(_count5Cent, 0.05m);

        public string Count10CentText => FormatCount(_count10Cent, 0.10m);

        public string Count20CentText => FormatCount(_count20Cent, 0.20m);

        public string Count50CentText => FormatCount(_count50Cent, 0.50m);

        public string Count1RmText => FormatCount(_count1Rm, 1m);

        public string Count5RmText => FormatCount(_count5Rm, 5m);

        public string Count10RmText => FormatCount(_count10Rm, 10m);

        public string Count20RmText => FormatCount(_count20Rm, 20m);

        public string Count50RmText => FormatCount(_count50Rm, 50m);

        public string Count100RmText => FormatCount(_count100Rm, 100m);

        public string OpenCashText => Money.FormatRm(OpenCash);

        public string CashInDrawerText => Money.FormatRm(DrawerCash);

        public string NetCashText => Money.FormatRm(NetCash);

        public string ReceivedCashText => Money.FormatRm(ReceivedCash);

        public string ExpenseText => Money.FormatRm(Expense);

        public string OverShortText => Money.FormatRm(OverShort);

        public bool OverShortNegative => OverShort < 0m;

        public string WorkingStaffText => WorkingStaff.ToString(CultureInfo.InvariantCulture);

        public string NetSaleText => Money.FormatRm(Cashup.AmountTotal);

        public string CashSaleText => Money.FormatRm(Cashup.AmountCash);

        public string CardSaleText => Money.FormatRm(Cashup.AmountCard);

        public string EpaySaleText => Money.FormatRm(Cashup.AmountECash);

        public string VoucherSaleText => Money.FormatRm(Cashup.AmountVoucher);

        public string TableNumberText => Cashup.CountTotal.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// For example, a total of 250 over 3 tables gives 83.33 after Round2. A count of 0 or less
        /// shows 0 and avoids dividing by zero.
        /// </summary>
        public string TableAvSaleText
        {
            get
            {
                if (Cashup.CountTotal <= 0)
                    return Money.FormatRm(0m);
                return Money.FormatRm(Money.Round2(Cashup.AmountTotal / Cashup.CountTotal));
            }
        }

        /// <summary>
        /// Shows the same NetCash value as NetCashText.
        /// </summary>
        public string CashBalanceText => Money.FormatRm(NetCash);

        public RelayCommand NextCommand { get; }

        public RelayCommand BackCommand { get; }

        public RelayCommand SkipCommand { get; }

        public RelayCommand DoneCommand { get; }

        public RelayCommand CancelCommand { get; }

        public RelayCommand<string> EditDenomCommand { get; }

        public RelayCommand EditExpenseCommand { get; }

        public RelayCommand EditStaffCommand { get; }

        public RelayCommand<NonCashCountRow> EditNonCashCommand { get; }

        /// <summary>
        /// The closed cash is the counted drawer amount. Card is taken from recorded sales. The
        /// closed total adds cash, card and e-cash: drawer 500, card 200 and e-cash 50.25 give
        /// 750.25. The amount due is the total sales.
        /// </summary>
        public void ApplyToCashup()
        {
            Cashup.ClosedAmountCash = DrawerCash;
            Cashup.ClosedAmountCard = Cashup.AmountCard;
            Cashup.ClosedAmountTotal = Money.Round2(Cashup.ClosedAmountCash + Cashup.ClosedAmountCard + Cashup.AmountECash);
            Cashup.ClosedAmountDue = Cashup.AmountTotal;
        }

        /// <summary>
        /// On steps 1 and 2, a mismatch opens a "check again" prompt. Yes keeps the current step
        /// and No advances. Other steps advance at once, and step 5 cannot be reached past because
        /// Advance stops there.
        /// </summary>
        private async Task GoNextAsync()
        {
            switch (Step)
            {
                case 1:
                    if (CashupCloseCalc.CashDrawerMismatch(OverShort)
                        && ConfirmDialog.Ask(CashupCloseCalc.CashMismatchMessage(OverShort, UiText.CurrentLang),
                            "CLOSE SALES", "Yes", "No"))
                    {
                        return;
                    }

                    Advance();
                    break;
                case 2:
                    // Rows whose entered count differs from sales, joined into the message as "( A
                    // ) ( B )".
                    var mismatches = NonCashRows.Where(x => !x.Matches).Select(x => x.Name).ToList();
                    if (mismatches.Count > 0
                        && ConfirmDialog.Ask(
                            $"Sales count does not match!! ( {string.Join(" ) ( ", mismatches)} ) Would you like to check again?",
                            "CLOSE SALES", "Yes", "No"))
                    {
                        return;
                    }

                    Advance();
                    break;
                default:
                    Advance();
                    await Task.CompletedTask.ConfigureAwait(true);
                    break;
            }
        }

        /// <summary>
        /// Capped at 5; Skip also relies on this cap.
        /// </summary>
        private void Advance()
        {
            if (Step < 5)
                Step++;
        }

        private void GoBack()
        {
            if (Step > 1)
                Step--;
        }

        private void Complete()
        {
            // The cashup is updated before RequestClose fires, so a listener closing with true
            // sees the closing amounts.
            ApplyToCashup();
            RequestClose?.Invoke(true);
        }

        /// <summary>
        /// Step 1 needs at least one counted denomination unless the shop is cashless. Step 3 needs
        /// staff above 0. Steps 2 and 4 are always allowed, and step 5 never is.
        /// </summary>
        private bool CanGoNext() => Step switch
        {
            1 => Cashless || CashupCloseCalc.HasAnyCashCount(
                _count5Cent, _count10Cent, _count20Cent, _count50Cent, _count1Rm,
                _count5Rm, _count10Rm, _count20Rm, _count50Rm, _count100Rm),
            3 => WorkingStaff > 0,
            _ => Step < 5
        };

        /// <summary>
        /// The key is the denomination label from the view and is also the prompt title. An unknown
        /// key still prompts but changes no count.
        /// </summary>
        private void EditDenom(string? key)
        {
            var value = PromptInt(key ?? "Count");
            if (value == null)
                return;

            switch (key)
            {
                case "5c": Count5Cent = value.Value; break;
                case "10c": Count10Cent = value.Value; break;
                case "20c": Count20Cent = value.Value; break;
                case "50c": Count50Cent = value.Value; break;
                case "1": Count1Rm = value.Value; break;
                case "5": Count5Rm = value.Value; break;
                case "10": Count10Rm = value.Value; break;
                case "20": Count20Rm = value.Value; break;
                case "50": Count50Rm = value.Value; break;
                case "100": Count100Rm = value.Value; break;
            }

            NextCommand.RaiseCanExecuteChanged();
        }

        private void EditExpense()
        {
            // Expense keeps its decimals, unlike the integer counts.
            var value = PromptNumber?.Invoke("Expense");
            if (value == null)
                return;
            Expense = value.Value;
        }

        private void EditStaff()
        {
            var value = PromptInt("Staff");
            if (value == null)
                return;
            WorkingStaff = value.Value;
        }

        private void EditNonCash(NonCashCountRow? row)
        {
            if (row == null)
                return;
            var value = PromptInt(row.Name);
            if (value == null)
                return;
            // No RecalcCash follows a non-cash edit, so the draft is saved here directly.
            row.Entered = value.Value;
            PersistDraft();
        }

        /// <summary>
        /// The decimal-to-int cast truncates, so 2.9 becomes 2, and it throws OverflowException
        /// outside the int range.
        /// </summary>
        private int? PromptInt(string title)
        {
            var value = PromptNumber?.Invoke(title);
            return value == null ? null : (int)value.Value;
        }

        /// <summary>
        /// DrawerCash must be computed first because NetCash uses it, and OverShort uses NetCash.
        /// </summary>
        private void RecalcCash(bool persist = true)
        {
            DrawerCash = CashupCloseCalc.DrawerTotal(
                _count5Cent, _count10Cent, _count20Cent, _count50Cent, _count1Rm,
                _count5Rm, _count10Rm, _count20Rm, _count50Rm, _count100Rm);
            NetCash = CashupCloseCalc.NetCash(DrawerCash, OpenCash);
            OverShort = CashupCloseCalc.OverShort(NetCash, Expense, ReceivedCash);

            RaisePropertyChanged(nameof(Count5CentText));
            RaisePropertyChanged(nameof(Count10CentText));
            RaisePropertyChanged(nameof(Count20CentText));
            RaisePropertyChanged(nameof(Count50CentText));
            RaisePropertyChanged(nameof(Count1RmText));
            RaisePropertyChanged(nameof(Count5RmText));
            RaisePropertyChanged(nameof(Count10RmText));
            RaisePropertyChanged(nameof(Count20RmText));
            RaisePropertyChanged(nameof(Count50RmText));
            RaisePropertyChanged(nameof(Count100RmText));
            RaisePropertyChanged(nameof(CashInDrawerText));
            RaisePropertyChanged(nameof(NetCashText));
            RaisePropertyChanged(nameof(ExpenseText));
            RaisePropertyChanged(nameof(OverShortText));
            RaisePropertyChanged(nameof(OverShortNegative));
            RaisePropertyChanged(nameof(CashBalanceText));
            NextCommand?.RaiseCanExecuteChanged();
            if (persist)
                PersistDraft();
        }

        /// <summary>
        /// A null draft means nothing was saved for the day, and all counts stay 0. Fields are set
        /// directly so loading does not trigger one recalculation and save per field. A row gets
        /// Entered only when the draft holds its name.
        /// </summary>
        private void ApplyDraft(ClosingCashDraft? draft)
        {
            if (draft == null)
                return;

            _count5Cent = draft.Count5Cent;
            _count10Cent = draft.Count10Cent;
            _count20Cent = draft.Count20Cent;
            _count50Cent = draft.Count50Cent;
            _count1Rm = draft.Count1Rm;
            _count5Rm = draft.Count5Rm;
            _count10Rm = draft.Count10Rm;
            _count20Rm = draft.Count20Rm;
            _count50Rm = draft.Count50Rm;
            _count100Rm = draft.Count100Rm;
            _expense = draft.Expense;

            foreach (var row in NonCashRows)
            {
                if (draft.ECashes.TryGetValue(row.Name, out var count))
                    row.Entered = count;
            }
        }

        /// <summary>
        /// Saves all counts and the expense, plus every row that has an entered value. Rows never
        /// entered are left out and reload as not entered. Step and staff are not saved.
        /// </summary>
        private void PersistDraft()
        {
            var draft = new ClosingCashDraft
            {
                Day = Cashup.Day,
                Count5Cent = _count5Cent,
                Count10Cent = _count10Cent,
                Count20Cent = _count20Cent,
                Count50Cent = _count50Cent,
                Count1Rm = _count1Rm,
                Count5Rm = _count5Rm,
                Count10Rm = _count10Rm,
                Count20Rm = _count20Rm,
                Count50Rm = _count50Rm,
                Count100Rm = _count100Rm,
                Expense = _expense
            };
            foreach (var row in NonCashRows)
            {
                if (row.Entered != null)
                    draft.ECashes[row.Name] = row.Entered.Value;
            }

            ClosingCashDraftStore.Save(draft);
        }

        private static string FormatCount(int count, decimal unit)
            => $"× {count} = {Money.FormatRm(count * unit)}";

        /// <summary>
        /// Dates that parse are shown as two-digit day/month/year; any other string is returned
        /// unchanged.
        /// </summary>
        private static string FormatDay(string day)
        {
            if (!DateTime.TryParse(day, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return day;
            return date.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
        }

        private static IEnumerable<string> DefaultNonCashNames()
            => new[]
            {
                "Credit Card", "TouchNGo", "Shopee Pay", "GrabPay", "Boost", "MCash",
                "AliPay", "WeChat", "BankIn", "Prepaid", "UnionPay", "ShopBack", "Sarawak"
            };

        /// <summary>
        /// Entries are separated by ';', and the name is the text before the first comma. For
        /// example, "A,1;B,2" yields "A" and "B". Blank input yields nothing, and entries with an
        /// empty name are skipped.
        /// </summary>
        private static IEnumerable<string> ParseDeliveries(string deliveries)
        {
            if (string.IsNullOrWhiteSpace(deliveries))
                yield break;

            foreach (var part in deliveries.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var name = part.Split(',')[0].Trim();
                if (!string.IsNullOrWhiteSpace(name))
                    yield return name;
            }
        }
    }
}
