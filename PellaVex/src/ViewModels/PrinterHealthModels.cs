/*
 * View models for the payment dialogs and the printer health panel. The e-pay model builds choices
 * from a fixed catalog and applies per-method enabled flags loaded from EPayMethodStore. Whenever
 * a flag changes, it saves all flags and rebuilds the visible lists and the single selection. The
 * cash-plus-card model parses typed cash and voucher text and assigns the remainder of the rounded
 * due to card. The cash model builds the tendered amount in whole cents from keypad keys and
 * derives change from it. The health model keeps one row per monitored network printer, updates
 * the rows from probe results, and rolls them up into counts and a level.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;

using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Helpers;

namespace PellaVex.ViewModels;

/// <summary>
/// Lets the cashier pick one enabled e-payment or delivery method. It also lets the cashier turn
/// methods on or off, and that enabled state persists across sessions.
/// </summary>
public sealed class PaymentEPayViewModel : ViewModelBase
{
    /// <summary>
    /// Catalog order is the display order and the fallback order for the default selection. Kind
    /// "delivery" routes an entry to DeviceMethods only when the delivery section is shown; every
    /// other kind goes to PaymentMethods.
    /// </summary>
    internal static readonly (string method, string kind, string icon)[] Catalog =
    [
        ("TouchNGo", "payment", "touchngo.png"),
        ("GrabPay", "payment", "grabpay.png"),
        ("Boost", "payment", "boost.png"),
        ("MCash", "payment", "mcash.png"),
        ("AliPay", "payment", "alipay.png"),
        ("WeChat", "payment", "wechat.png"),
        ("Shopee Pay", "payment", "shopee.png"),
        ("BankIn", "payment", "banking.png"),
        ("Presto", "payment", "prestopay.png"),
        ("Nets", "payment", "netspay.png"),
        ("Prepaid", "payment", "prepaid.png"),
        ("UnionPay", "payment", "unionpay.png"),
        ("ShopBack", "payment", "shopback.png"),
        ("Sarawak", "payment", "sarawakpay.png"),
        ("Food Panda", "delivery", "foodpanda.png"),
        ("Shopee Food", "delivery", "shopeefood.png"),
        ("Grab Delivery", "delivery", "grabdelivery.png"),
        ("EasyMeal", "delivery", "easymeal.png"),
        ("Airasia Food", "delivery", "airasia.png"),
        ("OdaMakan", "delivery", "odamakan.png"),
        ("SHub", "delivery", "shub.png"),
    ];

    /// <summary>
    /// Backs ShowSettings, which ToggleSettingsCommand flips.
    /// </summary>
    private bool _showSettings;
    /// <summary>
    /// Once set by TryBeginConfirm, nothing in this class clears it.
    /// </summary>
    private bool _confirmStarted;
    /// <summary>
    /// Stays false while the constructor builds AllMethods, so OnEnabledChanged neither saves nor
    /// rebuilds during setup.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Only the blankness of deliveries is used: null or whitespace hides the delivery section.
    /// </summary>
    public PaymentEPayViewModel(decimal amountDue, string? deliveries)
    {
        AmountDue = amountDue;
        RoundedDue = OrderCalc.GetRoundedDue(amountDue);
        AmountDueText = Money.FormatRm(AmountDue);
        RoundedDueText = Money.FormatRm(RoundedDue);
        ShowDeliverySection = !string.IsNullOrWhiteSpace(deliveries);

        var enableMap = EPayMethodStore.Load();
        foreach (var (method, kind, icon) in Catalog)
        {
            // A method missing from the saved map counts as enabled; only a stored false disables
            // it.
            var enabled = !enableMap.TryGetValue(method, out var on) || on;
            // Each choice receives OnEnabledChanged as its callback.
            AllMethods.Add(new PaymentEPayChoice(method, kind, icon, enabled, OnEnabledChanged));
        }

        SelectCommand = new RelayCommand<PaymentEPayChoice>(OnSelect);
        ToggleSettingsCommand = new RelayCommand(() => ShowSettings = !ShowSettings);
        // Set before the first RebuildVisible, which also picks the initial default selection.
        _ready = true;
        RebuildVisible();
    }

    /// <summary>
    /// The master list in catalog order, including disabled methods. PaymentMethods and
    /// DeliveryMethods are filtered views that RebuildVisible refills from it.
    /// </summary>
    public List<PaymentEPayChoice> AllMethods { get; } = [];
    public ObservableCollection<PaymentEPayChoice> PaymentMethods { get; } = [];
    public ObservableCollection<PaymentEPayChoice> DeliveryMethods { get; } = [];

    public decimal AmountDue { get; }
    public decimal RoundedDue { get; }
    public string AmountDueText { get; }
    public string RoundedDueText { get; }
    public bool ShowDeliverySection { get; }

    public RelayCommand<PaymentEPayChoice> SelectCommand { get; }
    public RelayCommand ToggleSettingsCommand { get; }

    public bool ShowSettings
    {
        get => _showSettings;
        private set => SetProperty(ref _showSettings, value);
    }

    public bool HasVisibleDeliveries => DeliveryMethods.Count > 0;

    /// <summary>
    /// Yields "" when no enabled method is selected, and CanConfirm treats that as not confirmable.
    /// </summary>
    public string SelectedMethod => AllMethods.FirstOrDefault(x => x.IsSelected && x.IsEnabled)?.Method ?? "";

    public bool CanConfirm => !_confirmStarted && SelectedMethod.Length > 0;

    /// <summary>
    /// A one-shot latch for the confirm action. The first successful call returns true; every later
    /// call returns false because CanConfirm stays false afterwards.
    /// </summary>
    public bool TryBeginConfirm()
    {
        if (!CanConfirm) return false;
        _confirmStarted = true;
        RaisePropertyChanged(nameof(CanConfirm));
        return true;
    }

    private void OnSelect(PaymentEPayChoice? choice)
    {
        // Null or disabled choices are ignored, so the selection cannot move onto a method that is
        // turned off.
        if (choice is null || !choice.IsEnabled) return;
        // Single selection: reference equality clears the flag on every other choice.
        foreach (var m in AllMethods) m.IsSelected = ReferenceEquals(m, choice);
        RaisePropertyChanged(nameof(SelectedMethod));
        RaisePropertyChanged(nameof(CanConfirm));
    }

    private void OnEnabledChanged()
    {
        // Skips the save and rebuild during construction; see _ready.
        if (!_ready) return;
        // Writes the enabled flag of every method, not only the one that changed.
        EPayMethodStore.Save(AllMethods.Select(x => new System.Collections.Generic.KeyValuePair<string, bool>(x.Method, x.IsEnabled)));
        RebuildVisible();
    }

    /// <summary>
    /// Refills both visible lists and then repairs the selection so that it always points at
    /// something visible.
    /// </summary>
    private void RebuildVisible()
    {
        PaymentMethods.Clear();
        DeliveryMethods.Clear();
        foreach (var m in AllMethods)
        {
            if (!m.IsEnabled) continue;
            if (m.Kind == "delivery")
            {
                // An enabled delivery method is left out entirely while the delivery section is
                // hidden.
                if (ShowDeliverySection) DeliveryMethods.Add(m);
                continue;
            }
            PaymentMethods.Add(m);
        }

        // Keeps the current selection only if it is still enabled and visible. Otherwise all flags
        // are cleared and the first payment method is chosen, falling back to the first delivery
        // method. For example, if the selected second catalog entry is disabled and the first
        // entry is enabled, the selection moves to the first. With nothing visible, nothing is
        // selected and SelectedMethod becomes "".
        var selected = AllMethods.Any(x => x.IsSelected && x.IsEnabled && (x.Kind != "delivery" || ShowDeliverySection));
        if (!selected)
        {
            foreach (var m in AllMethods) m.IsSelected = false;
            var first = PaymentMethods.FirstOrDefault() ?? DeliveryMethods.FirstOrDefault();
            if (first is not null) first.IsSelected = true;
        }

        RaisePropertyChanged(nameof(HasVisibleDeliveries));
        RaisePropertyChanged(nameof(SelectedMethod));
        RaisePropertyChanged(nameof(CanConfirm));
    }
}

/// <summary>
/// Splits the rounded amount due across cash, voucher and card, with card taking whatever cash and
/// voucher leave.
/// </summary>
public sealed class PaymentCashCardViewModel : ViewModelBase
{
    private string _cashText = "";
    private string _voucherText = "";

    public PaymentCashCardViewModel(decimal amountDue)
    {
        AmountDue = amountDue;
        RoundedDue = OrderCalc.GetRoundedDue(amountDue);
        AmountDueText = Money.FormatRm(AmountDue);
        RoundedDueText = Money.FormatRm(RoundedDue);
    }

    public decimal AmountDue { get; }
    public decimal RoundedDue { get; }
    public string AmountDueText { get; }
    public string RoundedDueText { get; }

    public string CashText
    {
        get => _cashText;
        // Recalc runs only when the text actually changes.
        set { if (SetProperty(ref _cashText, value)) Recalc(); }
    }

    public string VoucherText
    {
        get => _voucherText;
        set { if (SetProperty(ref _voucherText, value)) Recalc(); }
    }

    public decimal CashAmount { get; private set; }
    public decimal VoucherAmount { get; private set; }
    public decimal CardAmount { get; private set; }

    public string CardText => Money.FormatRm(CardAmount);

    /// <summary>
    /// Cash plus voucher may not exceed the rounded due, and the three parts together must cover
    /// it. Example: due 10.00, cash 4, voucher 3 gives card 3.00 and is confirmable. Cash 12 with
    /// voucher 3 gives card 0 and 15 &gt; 10, so it is refused.
    /// </summary>
    public bool CanConfirm =>
        CashAmount >= 0 && VoucherAmount >= 0 &&
        CardAmount >= 0 &&
        CashAmount + VoucherAmount + CardAmount >= RoundedDue &&
        CashAmount + VoucherAmount <= RoundedDue;

    private void Recalc()
    {
        // Unparsable text leaves the out value at 0. Invariant culture means '.' is the decimal
        // point regardless of the machine's locale.
        decimal.TryParse(CashText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var cash);
        decimal.TryParse(VoucherText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var voucher);
        CashAmount = Money.Round2(cash);
        VoucherAmount = Money.Round2(voucher);
        // Card is the remainder after rounding each part to two places, clamped at zero when cash
        // and voucher overshoot.
        CardAmount = Money.Round2(RoundedDue - CashAmount - VoucherAmount);
        if (CardAmount < 0) CardAmount = 0;
        RaisePropertyChanged(nameof(CardText));
        RaisePropertyChanged(nameof(CanConfirm));
    }
}

/// <summary>
/// Cash-only payment. Keypad input accumulates as an integer count of cents and is shown through
/// TenderedText; change is derived from it.
/// </summary>
public sealed class PaymentCashViewModel : ViewModelBase
{
    /// <summary>
    /// Upper bound for keypad entry: 99,999,999 cents, which formats as 999999.99.
    /// </summary>
    private const long MaxCents = 99_999_999L;
    /// <summary>
    /// Keypad keys modify this value, and PublishCents then rewrites TenderedText from it.
    /// </summary>
    private long _cents;
    private decimal _changeDue;
    private bool _confirmStarted;
    private string _tenderedText = "0.00";

    public PaymentCashViewModel(decimal amountDue)
    {
        AmountDue = amountDue;
        RoundedDue = OrderCalc.GetRoundedDue(amountDue);
        AmountDueText = Money.FormatRm(AmountDue);
        RoundedDueText = Money.FormatRm(RoundedDue);
        KeyCommand = new RelayCommand<string>(OnKey);
        ExactCommand = new RelayCommand(CopyRounded);
        ClearCommand = new RelayCommand(Clear);
    }

    public decimal AmountDue { get; }
    public decimal RoundedDue { get; }
    public string AmountDueText { get; }
    public string RoundedDueText { get; }

    public RelayCommand<string> KeyCommand { get; }
    public RelayCommand ExactCommand { get; }
    public RelayCommand ClearCommand { get; }

    public string TenderedText
    {
        get => _tenderedText;
        set { if (SetProperty(ref _tenderedText, value)) RecalcChange(); }
    }
    public decimal AmountTendered { get; private set; }

    public decimal ChangeDue
    {
        get => _changeDue;
        private set { if (SetProperty(ref _changeDue, value)) RaisePropertyChanged(nameof(ChangeDueText)); }
    }

    public string ChangeDueText => Money.FormatRm(ChangeDue);
    /// <summary>
    /// A zero tender is never confirmable, even when the rounded due is zero.
    /// </summary>
    public bool CanConfirm => !_confirmStarted && AmountTendered > 0 && AmountTendered >= RoundedDue;

    public bool TryBeginConfirm()
    {
        if (!CanConfirm) return false;
        _confirmStarted = true;
        RaisePropertyChanged(nameof(CanConfirm));
        return true;
    }

    /// <summary>
    /// Flags a tender of at least 1.8 times the unrounded due, checked only when the due is 50 or
    /// more. Example: due 60.00 and tendered 108.00 is flagged; due 40.00 is never flagged.
    /// </summary>
    public bool IsExcessiveTendered => AmountDue >= 50 && AmountTendered >= AmountDue * 1.8m;

    /// <summary>
    /// Digits shift in from the right as cents. Keys 1, 2, 5 give 125 cents, shown as 1.25. "back"
    /// drops the last digit, so 125 becomes 12 (0.12). The keys 20, 50 and 100 add whole amounts;
    /// 50 adds 5000 cents.
    /// </summary>
    private void OnKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (key == "C") { Clear(); return; }
        if (key == "back") { _cents /= 10; PublishCents(); return; }
        if (key is "20" or "50" or "100") { AddCents(long.Parse(key, System.Globalization.CultureInfo.InvariantCulture) * 100); return; }
        // The decimal point key is ignored because entry is always in cents.
        if (key == ".") return;
        if (key is not ("00" or "0" or "1" or "2" or "3" or "4" or "5" or "6" or "7" or "8" or "9")) return;

        foreach (var ch in key)
        {
            var next = _cents * 10 + (ch - '0');
            // Stops at the first digit that would pass the cap. With "00" on 9,999,999 cents, the
            // first zero makes 99,999,990 and is kept; the second would make 999,999,900 and is
            // dropped.
            if (next > MaxCents) break;
            _cents = next;
        }
        PublishCents();
    }

    private void AddCents(long delta)
    {
        var next = _cents + delta;
        // An addition that would pass the cap is rejected whole rather than clamped.
        if (next < 0 || next > MaxCents) return;
        _cents = next;
        PublishCents();
    }

    /// <summary>
    /// The invariant "0.00" format matches the invariant parse in RecalcChange.
    /// </summary>
    private void PublishCents() => TenderedText = (_cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private void CopyRounded()
    {
        _cents = 0;
        // Replaces the tender with the rounded due converted to cents, for example 12.35 to 1235.
        AddCents((long)Math.Round(RoundedDue * 100m, MidpointRounding.AwayFromZero));
    }

    private void Clear()
    {
        _cents = 0;
        TenderedText = "0.00";
    }

    /// <summary>
    /// Runs on every TenderedText change, whether the change comes from the keypad or from a
    /// binding.
    /// </summary>
    private void RecalcChange()
    {
        AmountTendered = decimal.TryParse(_tenderedText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var raw)
            ? Money.Round2(raw) : 0m;
        // Change is negative while the tender is short (due 10.00, tendered 8.00 gives -2.00). It
        // is 0 when nothing is tendered.
        ChangeDue = AmountTendered == 0 ? 0m : Money.Round2(AmountTendered - RoundedDue);
        RaisePropertyChanged(nameof(CanConfirm));
        RaisePropertyChanged(nameof(AmountTendered));
    }
}

/// <summary>
/// One printer's line in the health panel, identified by PlaceId, with an expandable detail area.
/// </summary>
public sealed class PrinterHealthRowViewModel : ViewModelBase
{
    private bool _detailsOpen;

    public PrinterHealthRowViewModel(int placeId)
    {
        PlaceId = placeId;
        ToggleDetailsCommand = new RelayCommand(() => DetailsOpen = !DetailsOpen);
    }

    public int PlaceId { get; }
    public RelayCommand ToggleDetailsCommand { get; }

    private string _name = "";
    public string Name { get => _name; set => SetProperty(ref _name, value); }

    private string _ip = "";
    public string Ip { get => _ip; set => SetProperty(ref _ip, value); }

    /// <summary>
    /// Starts true, so a new row shows as online until a probe reports otherwise.
    /// </summary>
    private bool _online = true;
    public bool Online
    {
        get => _online;
        set
        {
            if (SetProperty(ref _online, value))
            {
                RaisePropertyChanged(nameof(Offline));
                RaisePropertyChanged(nameof(StatusText));
                RaisePropertyChanged(nameof(DotBrush));
            }
        }
    }

    public bool Offline => !Online;
    public string StatusText => Online ? "Online" : "Offline";
    /// <summary>
    /// Returns a new brush on every read; Online's setter raises the change so bindings fetch it
    /// again.
    /// </summary>
    public Brush DotBrush => Online
        ? new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e))
        : new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44));

    private string _checkedAt = "";
    public string CheckedAt { get => _checkedAt; set => SetProperty(ref _checkedAt, value); }

    private string _technical = "";
    public string Technical
    {
        get => _technical;
        set { if (SetProperty(ref _technical, value)) RaisePropertyChanged(nameof(DetailText)); }
    }

    /// <summary>
    /// Shows the failure text when there is one; otherwise shows the IP.
    /// </summary>
    public string DetailText => !string.IsNullOrWhiteSpace(Technical) ? Technical : Ip;

    public bool DetailsOpen
    {
        get => _detailsOpen;
        set { if (SetProperty(ref _detailsOpen, value)) RaisePropertyChanged(nameof(DetailsLabel)); }
    }

    public string DetailsLabel => DetailsOpen ? "Hide Details" : "Show Details";
}

/// <summary>
/// Summarises the reachability of network printers for the health panel and exposes the print-error
/// sound toggle.
/// </summary>
public sealed class PrinterHealthViewModel : ViewModelBase
{
    /// <summary>
    /// Consecutive probe failures needed before a row shows as offline.
    /// </summary>
    private const int OfflineAfterFailures = 2;
    private readonly PosAudioService _audio;
    private int _onlineCount;
    private int _total;
    private bool _printErrorSound;
    /// <summary>
    /// One of "idle", "ok", "warning" or "error"; Apply sets it and the brush and flag properties
    /// read it.
    /// </summary>
    private string _level = "idle";

    public event Action? RequestClose;

    public ObservableCollection<PrinterHealthRowViewModel> Rows { get; } = [];

    public PrinterHealthViewModel(PosAudioService audio)
    {
        _audio = audio;
        _printErrorSound = audio.PrintErrorSoundEnabled;
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    public RelayCommand CloseCommand { get; }

    public bool Show => _total > 0;
    public bool Empty => _total == 0;
    public bool HasOffline => _total > 0 && _onlineCount < _total;
    public string Level => _level;
    public bool IsOk => _level == "ok";
    public bool IsAlert => _level is "warning" or "error";

    public string OnlineText => _onlineCount.ToString();
    public string TotalText => _total.ToString();
    public string SummaryText => $"{_onlineCount}/{_total}";

    public Brush PillBrush => _level switch
    {
        "ok" => new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e)),
        "warning" => new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b)),
        "error" => new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44)),
        _ => new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b))
    };

    public Brush HeaderCountBrush => IsAlert
        ? new SolidColorBrush(Color.FromRgb(0xfc, 0xa5, 0xa5))
        : new SolidColorBrush(Color.FromRgb(0xf4, 0xf7, 0xfa));

    /// <summary>
    /// Writes through to the audio service. The initial value is read once in the constructor.
    /// </summary>
    public bool PrintErrorSoundEnabled
    {
        get => _printErrorSound;
        set
        {
            if (!SetProperty(ref _printErrorSound, value)) return;
            _audio.PrintErrorSoundEnabled = value;
        }
    }

    /// <summary>
    /// Call this whenever fresh printer or probe data is available. It reconciles Rows by PlaceId,
    /// updates each row from the probe, then recomputes the totals and the level.
    /// </summary>
    public void Apply(IEnumerable<PosPrinter> printers, Func<string, LanProbeStatus?> probe)
    {
        // USB printers and printers without a device id are not monitored.
        var monitored = printers
            .Where(p => !string.Equals(p.Connection, "usb", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(p.DeviceId))
            .ToList();
        var places = monitored.Select(p => p.PlaceId).ToHashSet();

        // Walks backwards so that RemoveAt does not shift rows still to be checked.
        for (var i = Rows.Count - 1; i >= 0; i--)
        {
            if (!places.Contains(Rows[i].PlaceId)) Rows.RemoveAt(i);
        }

        foreach (var printer in monitored)
        {
            // If two monitored printers share a PlaceId, they update the same row and the later
            // one wins.
            var row = Rows.FirstOrDefault(r => r.PlaceId == printer.PlaceId);
            if (row is null)
            {
                row = new PrinterHealthRowViewModel(printer.PlaceId);
                Rows.Add(row);
            }

            row.Name = string.IsNullOrWhiteSpace(printer.Name) ? "Printer" : printer.Name;
            row.Ip = printer.DeviceId.Trim();

            // The probe is looked up by the trimmed device id.
            var status = probe(row.Ip);
            // No probe data yet: the row shows as online, with the check time and the error
            // cleared.
            if (status is null)
            {
                row.Online = true;
                row.CheckedAt = "";
                row.Technical = "";
                continue;
            }

            row.CheckedAt = status.LastCheckedAt;
            if (status.Ok)
            {
                row.Online = true;
                row.Technical = "";
                continue;
            }

            row.Technical = string.IsNullOrWhiteSpace(status.Error) ? "Connection failed" : status.Error!;
            // The error text is shown from the first failure, but the row goes offline only at two
            // consecutive failures. With one failure it stays online; with two it goes offline.
            row.Online = status.ConsecutiveFailures < OfflineAfterFailures;
        }

        _total = Rows.Count;
        _onlineCount = Rows.Count(r => r.Online);
        // With 3 rows, 2 online gives warning and 1 online gives error. With 2 rows, 1 online
        // gives warning. With 1 row, 0 online gives error.
        _level = _total == 0
            ? "idle"
            : _onlineCount == _total ? "ok" :
            _onlineCount > 0 && _onlineCount >= _total - 1 ? "warning" : "error";

        // The summary properties read plain fields, so each needs an explicit change notification
        // after they are recomputed.
        RaisePropertyChanged(nameof(Show));
        RaisePropertyChanged(nameof(Empty));
        RaisePropertyChanged(nameof(HasOffline));
        RaisePropertyChanged(nameof(Level));
        RaisePropertyChanged(nameof(IsOk));
        RaisePropertyChanged(nameof(IsAlert));
        RaisePropertyChanged(nameof(OnlineText));
        RaisePropertyChanged(nameof(TotalText));
        RaisePropertyChanged(nameof(SummaryText));
        RaisePropertyChanged(nameof(PillBrush));
        RaisePropertyChanged(nameof(HeaderCountBrush));
    }
}
