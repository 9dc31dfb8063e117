/*
 * Runs a mini-mart cashier cart. Search text is matched against the catalog and either adds an
 * item at once or fills the hit list. Line and order edits go through commands that end in Recalc,
 * which recomputes totals through OrderCalc and publishes a copied order through CartChanged.
 * Payment saves the order locally, completes it through the payment service, prints a receipt and
 * clears the cart. Hold and recall store and restore cart snapshots through a held-sale store. Two
 * busy flags, _isPaying and _holdBusy, keep payment, hold and recall from overlapping.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

/// <summary>
/// Optional services left null switch features off. Without payment, prompt, local repository or
/// session, PayAsync returns at its guard. Without a held store, CanHold and CanRecall stay false.
/// </summary>
public sealed class MiniMartViewModel : ViewModelBase
{
    /// <summary>
    /// Only the list returned by MiniMartCatalog.MartItems is kept, so AddItem and search never see
    /// items outside it.
    /// </summary>
    private readonly IReadOnlyList<MenuItem> _menus;
    private readonly Branch _branch;
    private readonly LocalPosRepository? _local;
    private readonly PaymentService? _payment;
    private readonly IPaymentPrompt? _paymentPrompt;
    private readonly SessionService? _session;
    private readonly PrintOrchestrator? _print;
    private readonly SystemOption _options;
    private readonly IHeldSaleStore? _heldStore;
    private readonly IHeldSalePrompt _heldPrompt;

    private int _heldCount;

    public MiniMartViewModel(
        IReadOnlyList<MenuItem> items,
        Branch branch,
        SystemOption options,
        LocalPosRepository? local = null,
        PaymentService? payment = null,
        IPaymentPrompt? paymentPrompt = null,
        SessionService? session = null,
        PrintOrchestrator? print = null,
        IHeldSaleStore? heldStore = null,
        IHeldSalePrompt? heldPrompt = null)
    {
        _menus = MiniMartCatalog.MartItems(items);
        _branch = branch;
        _options = options;
        _local = local;
        _payment = payment;
        _paymentPrompt = paymentPrompt;
        _session = session;
        _print = print;
        // When no held store is passed, the local repository is used as one. With neither, every
        // hold and recall path is disabled.
        _heldStore = heldStore ?? local;
        // The lambda reads HostWindow when a dialog opens, not at construction, so the view can
        // set HostWindow after creating this object.
        _heldPrompt = heldPrompt ?? new WpfHeldSalePrompt(() => HostWindow);

        SelectHitCommand = new RelayCommand<MiniMartHit>(OnSelectHit);
        DeleteLineCommand = new RelayCommand<MiniMartLineViewModel>(OnDeleteLine);
        IncreaseQtyCommand = new RelayCommand<MiniMartLineViewModel>(line => ChangeQty(line, 1));
        // ChangeQty clamps the count at 1, so decreasing never removes a line; only
        // DeleteLineCommand does.
        DecreaseQtyCommand = new RelayCommand<MiniMartLineViewModel>(line => ChangeQty(line, -1));
        EditQtyCommand = new RelayCommand<MiniMartLineViewModel>(line => EditNumber(line, "Quantity", ApplyQty));
        EditPriceCommand = new RelayCommand<MiniMartLineViewModel>(line => EditNumber(line, "Price", ApplyPrice));
        EditItemDiscountCommand = new RelayCommand<MiniMartLineViewModel>(line => EditNumber(line, "Discount", ApplyItemDiscount));
        // Discount types are string codes: "1" is cash and "0" is percent, matching IsDiscountCash
        // and IsDiscountPercent.
        SetItemDiscountCashCommand = new RelayCommand<MiniMartLineViewModel>(line => SetItemDisType(line, "1"));
        SetItemDiscountPercentCommand = new RelayCommand<MiniMartLineViewModel>(line => SetItemDisType(line, "0"));
        EditSetDiscountCommand = new RelayCommand(EditSetDiscount);
        SetDiscountCashCommand = new RelayCommand(() => SetOrderDisType("1"));
        SetDiscountPercentCommand = new RelayCommand(() => SetOrderDisType("0"));
        // The canExecute check is re-read when Recalc raises CanExecuteChanged on the three pay
        // commands.
        PayCashCommand = new RelayCommand(() => PayAsync("Cash"), () => CanPay);
        PayCardCommand = new RelayCommand(() => PayAsync("Card"), () => CanPay);
        PayEPayCommand = new RelayCommand(() => PayAsync("E-Pay"), () => CanPay);
        CancelCommand = new RelayCommand(CancelCart, () => CanCancel);
        SelectLineCommand = new RelayCommand<MiniMartLineViewModel>(SelectLine);
        HoldCommand = new RelayCommand(() => HoldAsync(), () => CanHold);
        RecallCommand = new RelayCommand(() => RecallAsync(), () => CanRecall);

        // DB operation: initial held-count load (fire-and-forget).
        _ = RefreshHeldCountAsync();
    }

    /// <summary>Hosting view sets this so dialogs are owned by the screen window.</summary>
    public Window? HostWindow { get; set; }

    /// <summary>Fires after any cart change so the right panel can mirror the sale.</summary>
    public event Action<PosOrder>? CartChanged;

    public ObservableCollection<MiniMartHit> Hits { get; } = [];
    public ObservableCollection<MiniMartLineViewModel> Lines { get; } = [];

    public RelayCommand<MiniMartHit> SelectHitCommand { get; }
    public RelayCommand<MiniMartLineViewModel> DeleteLineCommand { get; }
    public RelayCommand<MiniMartLineViewModel> IncreaseQtyCommand { get; }
    public RelayCommand<MiniMartLineViewModel> DecreaseQtyCommand { get; }
    public RelayCommand<MiniMartLineViewModel> EditQtyCommand { get; }
    public RelayCommand<MiniMartLineViewModel> EditPriceCommand { get; }
    public RelayCommand<MiniMartLineViewModel> EditItemDiscountCommand { get; }
    public RelayCommand<MiniMartLineViewModel> SetItemDiscountCashCommand { get; }
    public RelayCommand<MiniMartLineViewModel> SetItemDiscountPercentCommand { get; }
    public RelayCommand EditSetDiscountCommand { get; }
    public RelayCommand SetDiscountCashCommand { get; }
    public RelayCommand SetDiscountPercentCommand { get; }
    public RelayCommand PayCashCommand { get; }
    public RelayCommand PayCardCommand { get; }
    public RelayCommand PayEPayCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand<MiniMartLineViewModel> SelectLineCommand { get; }
    public RelayCommand HoldCommand { get; }
    public RelayCommand RecallCommand { get; }

    /// <summary>
    /// Holding needs a non-empty cart, while recall also works on an empty cart. Both are blocked
    /// while a payment or another hold or recall is running.
    /// </summary>
    public bool CanHold => Lines.Count > 0 && _heldStore is not null && !_isPaying && !_holdBusy;
    public bool CanRecall => _heldStore is not null && !_isPaying && !_holdBusy;

    public int HeldCount
    {
        get => _heldCount;
        private set
        {
            // HasHeld is derived from the count, so it is re-announced only when the count
            // actually changes.
            if (SetProperty(ref _heldCount, value))
            {
                RaisePropertyChanged(nameof(HasHeld));
            }
        }
    }

    public bool HasHeld => HeldCount > 0;

    /// <summary>
    /// These totals are written only by Recalc. The text properties, SnapshotOrder and
    /// HoldCoreAsync read them, so they are stale until Recalc runs after a change.
    /// </summary>
    private int _qty;
    private decimal _subtotal;
    private decimal _amountDis;
    private decimal _amountTax;
    private decimal _amountDue;
    private decimal _roundedDue;
    /// <summary>
    /// The list object itself is never replaced. It is cleared and refilled in place, and it is
    /// handed by reference to temporary orders in the discount methods.
    /// </summary>
    private readonly List<PosDiscount> _discountData = [];
    private string _searchKeyword = "";
    private string _disValue = "";
    /// <summary>
    /// The order discount type starts as percent, and Reset returns it to that.
    /// </summary>
    private string _disType = "0";
    private string _notice = "";

    public string SearchKeyword
    {
        get => _searchKeyword;
        set
        {
            // The search runs on every keystroke. ClearSearch writes the backing field directly,
            // so clearing after an add does not re-enter ApplySearch.
            if (SetProperty(ref _searchKeyword, value))
            {
                ApplySearch();
            }
        }
    }

    public string DisValue => _disValue;

    public bool HasSetDiscount => !string.IsNullOrWhiteSpace(_disValue);

    public bool IsDiscountCash => _disType == "1";

    public bool IsDiscountPercent => _disType == "0";

    public bool HasHits => Hits.Count > 0;

    public bool IsCartEmpty => Lines.Count == 0;

    public bool CanCancel => Lines.Count > 0;

    /// <summary>
    /// A zero amount due is still payable. A negative due, such as a discount larger than the
    /// subtotal, blocks all three pay commands.
    /// </summary>
    public bool CanPay => Lines.Count > 0 && _amountDue >= 0;

    public string QtyText => _qty.ToString(CultureInfo.InvariantCulture);

    public string SubtotalText => Money.FormatRm(_subtotal);

    public string DiscountText => Money.FormatRm(_amountDis);

    public string TaxText => Money.FormatRm(_amountTax);

    /// <summary>
    /// The screen shows the rounded due, but PayAsync passes the unrounded AmountDue to the payment
    /// prompts.
    /// </summary>
    public string TotalText => Money.FormatRm(_roundedDue);

    public string Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    /// <summary>
    /// Adding an item already in the cart raises its count instead of adding a line; for example,
    /// scanning the same barcode twice gives count 2. On an existing line only a positive override
    /// replaces the price. On a new line any supplied override replaces the catalog price.
    /// </summary>
    public void AddItem(int itemId, int expireId = 0, decimal? priceOverride = null)
    {
        var item = _menus.FirstOrDefault(x => x.ResolvedId == itemId);
        // An id not found in the mart catalog is silently ignored.
        if (item is null)
        {
            return;
        }

        var existing = Lines.FirstOrDefault(x => x.Item.ItemId == itemId);
        if (existing is not null)
        {
            // The line is selected before its count changes, so the bumped line is the one
            // highlighted.
            SelectLine(existing);
            existing.Item.Count++;
            if (priceOverride is > 0)
            {
                existing.Item.Price = priceOverride.Value;
            }
        }
        else
        {
            // A new line starts as a cash-type item discount with an empty value. SetItemDisType
            // refuses to switch its type until a value is entered.
            decimal price = priceOverride ?? (decimal)item.ResolvedPrice;
            var line = new PosOrderItem
            {
                ItemId = itemId,
                ExpireId = expireId,
                Name = item.ResolvedName,
                Price = price,
                Count = 1,
                DisType = "1",
                DisValue = "",
                Sst = (decimal)item.Sst,
            };
            // The tax mode comes from the branch: SstWithPrice equal to 1 passes true.
            OrderCalc.ApplyTax(line, _branch.SstWithPrice == 1);
            var view = new MiniMartLineViewModel(line, item.CategoryId);
            Lines.Add(view);
            SelectLine(view);
        }

        Recalc();
        ClearSearch();
    }

    /// <summary>
    /// Recalculating first makes the snapshot match the current lines even if a caller skipped
    /// Recalc.
    /// </summary>
    public PosOrder BuildOrder()
    {
        Recalc();
        return SnapshotOrder();
    }

    /// <summary>
    /// Lines and discount rows are cloned, so receivers of CartChanged and the payment path hold
    /// copies that later cart edits do not change. Takeout, no service charge, the "Cashier"
    /// reference and Ordered status are fixed for every mini-mart order.
    /// </summary>
    private PosOrder SnapshotOrder()
        => new()
        {
            Items = Lines.Select(CloneLine).ToList(),
            AmountDis = _amountDis,
            AmountDue = _amountDue,
            AmountSubtotal = _subtotal,
            AmountTax = _amountTax,
            AmountServiceCharge = 0,
            DisType = _disType,
            DisValue = _disValue,
            ExtraCharge = 0,
            Takeout = true,
            RefName = "Cashier",
            HasServiceCharge = 0,
            DiscountData = _discountData.Select(CloneDiscount).ToList(),
            Status = EnumOrderStatus.Ordered,
        };

    /// <summary>
    /// Precedence: a weight hit is added at the price taken from the result, then an enabled exact
    /// barcode match, and only otherwise is the hit list shown. A disabled barcode match falls
    /// through to the list.
    /// </summary>
    private void ApplySearch()
    {
        var result = MiniMartCatalog.Search(_menus, _searchKeyword);
        if (result.WeightHit is not null)
        {
            AddItem(result.WeightHit.ItemId, result.WeightHit.ExpireId, result.WeightPrice);
            return;
        }

        if (result.ExactBarcodeHit is { Enable: true } barcode)
        {
            AddItem(barcode.ItemId, barcode.ExpireId);
            return;
        }

        Hits.Clear();
        foreach (var hit in result.Hits)
        {
            Hits.Add(hit);
        }

        RaisePropertyChanged(nameof(HasHits));
    }

    private void OnSelectHit(MiniMartHit? hit)
    {
        // Disabled hits stay visible in the list but cannot be added.
        if (hit is null || !hit.Enable)
        {
            return;
        }

        AddItem(hit.ItemId, hit.ExpireId);
    }

    private void OnDeleteLine(MiniMartLineViewModel? line)
    {
        if (line is null)
        {
            return;
        }

        Lines.Remove(line);
        Recalc();
    }

    private void ChangeQty(MiniMartLineViewModel? line, int delta)
    {
        if (line is null)
        {
            return;
        }

        SelectLine(line);
        // Example: a count of 1 with delta -1 gives 0, which is clamped back to 1.
        int next = line.Item.Count + delta;
        line.Item.Count = next < 1 ? 1 : next;
        Recalc();
    }

    private void ApplyQty(MiniMartLineViewModel line, decimal value)
    {
        // A fractional entry is truncated and anything below 1 becomes 1. For example, 2.7 gives 2
        // and 0.5 gives 1.
        line.Item.Count = value < 1 ? 1 : (int)decimal.Truncate(value);
    }

    private void ApplyPrice(MiniMartLineViewModel line, decimal value)
    {
        // When the line does not allow price edits the entry is dropped, but EditNumber still runs
        // Recalc afterwards.
        if (!line.CanEditPrice)
        {
            return;
        }

        // Tax is reapplied right after the price change so the line's tax fields follow the new
        // price.
        line.Item.Price = Money.Round2(value);
        OrderCalc.ApplyTax(line.Item, _branch.SstWithPrice == 1);
    }

    private void ApplyItemDiscount(MiniMartLineViewModel line, decimal value)
    {
        // Zero clears the discount to an empty string, which also blocks SetItemDisType on this
        // line. Other values are stored in invariant form, for example 10.5 becomes "10.5".
        line.Item.DisValue = value == 0 ? "" : value.ToString(CultureInfo.InvariantCulture);
    }

    private void SetItemDisType(MiniMartLineViewModel? line, string disType)
    {
        if (line is null || string.IsNullOrWhiteSpace(line.Item.DisValue))
        {
            return;
        }

        line.Item.DisType = disType;
        Recalc();
    }

    /// <summary>
    /// Each accepted entry adds one discount row through TableOps.AddDiscount, using the current
    /// order discount type. Switching cash or percent is done separately by SetOrderDisType.
    /// </summary>
    private void EditSetDiscount()
    {
        if (Lines.Count == 0)
        {
            return;
        }

        decimal? value = PromptNumber("Set Discount");
        if (value is null)
        {
            return;
        }

        _disValue = value.Value == 0 ? "" : value.Value.ToString(CultureInfo.InvariantCulture);
        // SetDiscount is the legacy add-one-row path (AddDiscount with the current type), not a type switch.
        var order = new PosOrder
        {
            DisType = _disType,
            DisValue = _disValue,
            DiscountData = _discountData,
        };
        if (value.Value == 0)
        {
            TableOps.AddDiscount(order, "Reduced", 0, _disType, "");
        }
        else
        {
            TableOps.AddDiscount(order, "Reduced", value.Value, _disType, "");
        }

        // TableOps may have changed the type, value and rows on the temporary order, so all three
        // are copied back before totals are recomputed.
        SyncDiscountFrom(order);
        Recalc();
    }

    private void SetOrderDisType(string disType)
    {
        // Without a set discount value there is nothing to convert, so the type stays unchanged.
        if (Lines.Count == 0 || string.IsNullOrWhiteSpace(_disValue))
        {
            return;
        }

        var order = new PosOrder
        {
            DisType = _disType,
            DisValue = _disValue,
            DiscountData = _discountData,
        };
        TableOps.ChangeDisType(order, disType);

        SyncDiscountFrom(order);
        Recalc();
    }

    private void SyncDiscountFrom(PosOrder order)
    {
        _disType = order.DisType;
        _disValue = order.DisValue ?? "";
        // The rows are copied before Clear because order.DiscountData may still be the very list
        // object held in _discountData. Clearing first would then empty the source as well.
        var data = order.DiscountData.ToList();
        _discountData.Clear();
        _discountData.AddRange(data);
    }

    /// <summary>
    /// Quantity, price and item discount edits share this path: select the line, prompt for a
    /// number, apply it, then Recalc. Cancelling the pad leaves the line unchanged and skips
    /// Recalc.
    /// </summary>
    private void EditNumber(MiniMartLineViewModel? line, string title, Action<MiniMartLineViewModel, decimal> apply)
    {
        if (line is null)
        {
            return;
        }

        SelectLine(line);
        decimal? value = PromptNumber(title);
        if (value is null)
        {
            return;
        }

        apply(line, value.Value);
        Recalc();
    }

    private decimal? PromptNumber(string title)
    {
        var pad = new NumberPadWindow(title);
        // Any dialog result other than true counts as cancel and returns null.
        return DialogChrome.Show(pad, HostWindow) == true ? pad.Result : null;
    }

    /// <summary>
    /// Keeps a single selection: only the given line is marked, and passing null clears every mark.
    /// </summary>
    private void SelectLine(MiniMartLineViewModel? line)
    {
        foreach (var item in Lines)
        {
            item.IsSelected = ReferenceEquals(item, line);
        }
    }

    private void CancelCart()
    {
        if (!CanCancel)
        {
            return;
        }

        // Nothing is cleared unless the cashier confirms.
        if (!ConfirmDialog.Ask("Are you sure you want to Cancel the order?", "CASHIER", "Yes", "No", HostWindow))
        {
            return;
        }

        Reset();
    }

    private async Task PayAsync(string uiMethod)
    {
        // Every guard returns silently, including a payment or hold that is already running and
        // any missing service.
        if (!CanPay || _isPaying || _holdBusy || _payment is null || _paymentPrompt is null || _local is null || _session is null)
        {
            return;
        }

        // BuildOrder recalculates, so the prompts see totals for the cart exactly as it stands
        // now.
        var order = BuildOrder();
        PaymentPayData? payData = uiMethod switch
        {
            "Cash" => _paymentPrompt.PromptCash(order.AmountDue),
            "Card" => _paymentPrompt.PromptCard(order.AmountDue, order.Items.Count),
            _ => _paymentPrompt.PromptEPay(order.AmountDue, _branch.Deliveries),
        };

        // A null result means the cashier cancelled the prompt. The cart stays as it was and
        // nothing is saved.
        if (payData is null)
        {
            return;
        }

        // Cash always records "Cash". Card and e-pay use the method chosen in the prompt and fall
        // back to "Credit Card" or "TouchNGo" when it is blank.
        string paymentMethod = uiMethod switch
        {
            "Cash" => "Cash",
            "Card" => string.IsNullOrWhiteSpace(payData.PaymentMethod) ? "Credit Card" : payData.PaymentMethod,
            _ => string.IsNullOrWhiteSpace(payData.PaymentMethod) ? "TouchNGo" : payData.PaymentMethod,
        };

        // The busy flag is set only after the prompt returns, so hold and recall are blocked while
        // saving and completing, not during the dialog.
        _isPaying = true;
        RaiseHoldState();
        try
        {
            // The order is stored locally first so it has an id before the payment service sees
            // it.
            int localOrderId = await _local.AddOrderAsync(order);
            order.Id = localOrderId;

            // Mini-mart sales have no real table; a table with id 0 carries only the order id.
            var miniMartTable = new PosTable { Id = 0, OrderId = order.Id };

            var outcome = await _payment.CompleteAsync(order, miniMartTable, paymentMethod, payData,
                0m, _session.AccessToken, 0, _branch.CloseTime, CancellationToken.None, serviceType: "M");

            if (_print is not null && !payData.SkipReceiptPrint)
            {
                // A print failure is only logged, so a completed sale is never treated as failed
                // and the cart is still reset.
                try
                {
                    await _print.PrintReceiptAfterPaymentAsync(order, outcome.Sale, _options, _branch);
                }
                catch (Exception printEx)
                {
                    AppLog.Error($"[PRINT] mini-mart receipt: {printEx.Message}");
                }
            }

            // The notice reports a pending sync when the outcome says so, otherwise the method and
            // sale sequence.
            Notice = outcome.SyncPending
                ? "Saved locally / Sync pending"
                : $"Paid {paymentMethod}  #{outcome.Sale.Sequence}";
            Reset();
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Sale] Mini mart payment failed: {ex.Message}");
            Notice = ex.Message;
        }
        finally
        {
            // Clearing the flag in finally makes sure hold, recall and pay are re-enabled after
            // both success and failure.
            _isPaying = false;
            RaiseHoldState();
        }
    }
    /// <summary>
    /// These two flags are shared by pay, hold and recall so that only one of them runs at a time.
    /// </summary>
    private bool _isPaying;
    private bool _holdBusy;

    /// <summary>Hold the current sale to the local queue. Returns false when nothing was held.</summary>
    public async Task<bool> HoldAsync()
    {
        if (!CanHold)
        {
            return false;
        }

        // The busy flag disables hold and recall while the store call is awaited, so a double tap
        // cannot save the cart twice.
        _holdBusy = true;
        RaiseHoldState();
        try
        {
            await HoldCoreAsync();
            Reset();
            Notice = "Sale held successfully";
            return true;
        }
        catch (Exception ex)
        {
            // DB operation failure — keep the cart untouched so nothing is lost.
            AppLog.Error($"[Hold] save failed: {ex.Message}");
            Notice = "Hold failed: " + ex.Message;
            return false;
        }
        finally
        {
            _holdBusy = false;
            RaiseHoldState();
            // The count is refreshed after both success and failure, so the badge shows what the
            // store actually holds.
            await RefreshHeldCountAsync();
        }
    }

    /// <summary>Recall a held sale. If the current sale has lines it is held first — never
    /// overwritten silently. The recalled held entry is deleted only after its cart is restored.</summary>
    public async Task RecallAsync()
    {
        if (!CanRecall)
        {
            return;
        }

        _holdBusy = true;
        RaiseHoldState();
        try
        {
            // The null-forgiving operator relies on CanRecall having confirmed a held store
            // exists.
            var held = await _heldStore!.GetHeldSalesAsync();
            // DeleteHeldAsync is passed in so the picker can delete entries while it is open.
            var pick = _heldPrompt.PickHeldSale(held, DeleteHeldAsync);
            if (pick is null)
            {
                return;
            }

            // A non-empty cart is saved as a new held entry before the picked one replaces it.
            // Declining the confirmation aborts the recall.
            if (Lines.Count > 0)
            {
                if (!_heldPrompt.ConfirmHoldCurrent())
                {
                    return;
                }

                // If holding the current cart throws, the catch runs before RestoreCart, so the
                // current lines stay on screen.
                await HoldCoreAsync();
            }

            RestoreCart(pick.Cart);
            await _heldStore.DeleteHeldSaleAsync(pick.Id);
            Notice = "Recalled " + pick.NumberText;
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Hold] recall failed: {ex.Message}");
            Notice = "Recall failed: " + ex.Message;
        }
        finally
        {
            _holdBusy = false;
            RaiseHoldState();
            await RefreshHeldCountAsync();
        }
    }

    /// <summary>Snapshot the cart (lines + discount) for the local held queue.</summary>
    public HeldCart CaptureCart()
        => new()
        {
            Lines = Lines.Select(line => new HeldCartLine
            {
                ItemId = line.Item.ItemId,
                ExpireId = line.Item.ExpireId,
                CategoryId = line.CategoryId,
                Name = line.Item.Name,
                Price = line.Item.Price,
                Count = line.Item.Count,
                DisType = line.Item.DisType,
                DisValue = line.Item.DisValue ?? "",
                Sst = line.Item.Sst,
                AmountDue = line.Item.AmountDue,
            }).ToList(),
            DisType = _disType,
            DisValue = _disValue,
            DiscountData = _discountData.Select(CloneDiscount).ToList(),
        };

    /// <summary>Rebuild the cart from a held snapshot.</summary>
    public void RestoreCart(HeldCart cart)
    {
        Lines.Clear();
        foreach (var saved in cart.Lines)
        {
            var line = new PosOrderItem
            {
                ItemId = saved.ItemId,
                ExpireId = saved.ExpireId,
                Name = saved.Name,
                Price = saved.Price,
                Count = saved.Count,
                DisType = saved.DisType,
                DisValue = saved.DisValue,
                Sst = saved.Sst,
            };
            OrderCalc.ApplyTax(line, _branch.SstWithPrice == 1);
            Lines.Add(new MiniMartLineViewModel(line, saved.CategoryId));
        }

        _disType = cart.DisType;
        _disValue = cart.DisValue ?? "";
        _discountData.Clear();
        // Discount rows are cloned, so the restored cart does not share objects with the held
        // snapshot.
        _discountData.AddRange(cart.DiscountData.Select(CloneDiscount));
        ClearSearch();
        Recalc();
        SelectLine(Lines.LastOrDefault());
    }

    private async Task HoldCoreAsync()
    {
        // Recalc runs first so the stored item count and total match the captured lines. The
        // stored total is the rounded due shown on screen.
        Recalc();
        var held = new HeldSale
        {
            Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ItemCount = _qty,
            Total = _roundedDue,
            Cart = CaptureCart(),
        };
        await _heldStore!.AddHeldSaleAsync(held);
        AppLog.Info($"[Hold] held id={held.Id} items={held.ItemCount} total={held.Total}");
    }

    private async Task DeleteHeldAsync(HeldSale held)
    {
        await _heldStore!.DeleteHeldSaleAsync(held.Id);
        AppLog.Info($"[Hold] deleted id={held.Id}");
        // The count is refreshed at once, so the badge updates while the picker is still open.
        await RefreshHeldCountAsync();
    }

    private async Task RefreshHeldCountAsync()
    {
        if (_heldStore is null)
        {
            return;
        }

        try
        {
            var held = await _heldStore.GetHeldSalesAsync();
            HeldCount = held.Count;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Hold] count failed: {ex.Message}");
        }
    }

    private void RaiseHoldState()
    {
        RaisePropertyChanged(nameof(CanHold));
        RaisePropertyChanged(nameof(CanRecall));
        HoldCommand?.RaiseCanExecuteChanged();
        RecallCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Pipeline: reapply tax on every line, spread the item and order discounts through
    /// CalcItemTotals, sum with CalcOrderTotals, then round the due. The items list holds the
    /// lines' own PosOrderItem objects, so these calls write results back into the cart.
    /// </summary>
    public void Recalc()
    {
        var items = Lines.Select(x => x.Item).ToList();
        foreach (var line in items)
        {
            OrderCalc.ApplyTax(line, _branch.SstWithPrice == 1);
        }

        decimal distSubtotal = 0;
        OrderCalc.CalcItemTotals(items, _discountData, 0, false, distSubtotal);
        var totals = OrderCalc.CalcOrderTotals(items, false, 0);

        // The quantity is the sum of line counts, so two lines of 3 and 2 give 5.
        _qty = items.Sum(x => x.Count);
        _subtotal = totals.Subtotal;
        _amountDis = totals.Discount;
        _amountTax = totals.Sst;
        _amountDue = totals.AmountDue;
        _roundedDue = OrderCalc.GetRoundedDue(_amountDue);

        // Lines refresh after the calculations so each row shows the amounts just written into its
        // item.
        foreach (var line in Lines)
        {
            line.Refresh();
        }

        RaisePropertyChanged(nameof(QtyText));
        RaisePropertyChanged(nameof(SubtotalText));
        RaisePropertyChanged(nameof(DiscountText));
        RaisePropertyChanged(nameof(TaxText));
        RaisePropertyChanged(nameof(TotalText));
        RaisePropertyChanged(nameof(DisValue));
        RaisePropertyChanged(nameof(HasSetDiscount));
        RaisePropertyChanged(nameof(IsDiscountCash));
        RaisePropertyChanged(nameof(IsDiscountPercent));
        RaisePropertyChanged(nameof(IsCartEmpty));
        RaisePropertyChanged(nameof(CanCancel));
        RaisePropertyChanged(nameof(CanPay));
        PayCashCommand.RaiseCanExecuteChanged();
        PayCardCommand.RaiseCanExecuteChanged();
        PayEPayCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        RaiseHoldState();
        // Listeners get a fresh copy on every recalculation, never the live lines.
        CartChanged?.Invoke(SnapshotOrder());
    }

    /// <summary>
    /// Clears lines, discount rows and search, then recalculates so totals, command states and
    /// CartChanged all reflect an empty sale.
    /// </summary>
    private void Reset()
    {
        Lines.Clear();
        _discountData.Clear();
        _disType = "0";
        _disValue = "";
        ClearSearch();
        Recalc();
    }

    private void ClearSearch()
    {
        // The backing field is written directly so ApplySearch is not triggered. Both properties
        // are then raised by hand.
        _searchKeyword = "";
        Hits.Clear();
        RaisePropertyChanged(nameof(SearchKeyword));
        RaisePropertyChanged(nameof(HasHits));
    }

    /// <summary>
    /// The computed amounts, shared discount and tax fields are copied too, so the snapshot carries
    /// the values from the last Recalc.
    /// </summary>
    private static PosOrderItem CloneLine(MiniMartLineViewModel line)
        => new()
        {
            ItemId = line.Item.ItemId,
            ExpireId = line.Item.ExpireId,
            Name = line.Item.Name,
            Price = line.Item.Price,
            Count = line.Item.Count,
            AmountDis = line.Item.AmountDis,
            AmountDue = line.Item.AmountDue,
            SharedDiscount = line.Item.SharedDiscount,
            DisType = line.Item.DisType,
            DisValue = line.Item.DisValue,
            Sst = line.Item.Sst,
            PriceNet = line.Item.PriceNet,
            SstAmount = line.Item.SstAmount,
        };

    /// <summary>
    /// A field-by-field copy, so later edits to the cart's discount rows do not reach snapshots or
    /// held carts.
    /// </summary>
    private static PosDiscount CloneDiscount(PosDiscount discount)
        => new()
        {
            Name = discount.Name,
            DisValue = discount.DisValue,
            DisType = discount.DisType,
            AmountDis = discount.AmountDis,
            AmountPoints = discount.AmountPoints,
            Extra = discount.Extra,
        };
}
