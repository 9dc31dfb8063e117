/*
 * Builds the main point-of-sale screen state for one branch and wires it to the local repository,
 * payment, printing, sync and update services it is handed. It restores each table's saved open
 * order, recalculates it against the current menu, and logs any missing order or changed total. It
 * then builds the zone chips, tabs and menus, chooses the starting tab from the table option, and
 * creates the customer display and every command. Last, it starts the clock, the periodic
 * table-status and unsynced-sale timers, background sync, and the LAN printer keep-alive, and sets
 * up the staff-call ring. Orders are held in dictionaries keyed by table, takeout and ticket, and
 * many timers and flags are shared with the rest of the class.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;
using WpfApplication = System.Windows.Application;
using WpfDispatcherTimer = System.Windows.Threading.DispatcherTimer;
using WpfClipboard = System.Windows.Clipboard;
using WpfWindow = System.Windows.Window;

namespace PellaVex.ViewModels;

public sealed partial class MainPosViewModel : ViewModelBase, IPosSyncHost, ISaleRollbackHost, IFullScreenOrderHost
{
    private readonly AuthService _auth;
    private readonly IAppNavigator _navigator;
    private readonly SystemOptionService _optionService;
    private readonly SystemOption _options;
    private MenuResource _resource;
    /// <summary>
    /// Recalculates restored table orders in the constructor so their totals match the current menu
    /// items and options.
    /// </summary>
    private readonly OrderService _orders = new();
    /// <summary>
    /// Built in the constructor: the clock ticks every second, the notice timer clears
    /// NoticeMessage after 2.5 seconds, and the table-status and unsynced-sale timers fire every 30
    /// minutes.
    /// </summary>
    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _noticeTimer;
    private readonly DispatcherTimer _tablesStatusTimer;
    private readonly DispatcherTimer _unsyncedSalesTimer;
    private readonly PosAudioService _audio = new();
    private readonly LocalPosRepository _local;
    private readonly PaymentService _payment;
    private readonly UnsyncedSaleService _unsynced;
    private readonly SessionService _session;
    private readonly IPaymentPrompt _paymentPrompt;
    private readonly PrintOrchestrator _print;
    private readonly PrinterStore _printerStore;
    private readonly PrinterService _printerService;
    private readonly PosSyncService _posSync;
    private readonly SaleRepository _saleRepo;
    private readonly ISaleTransport _saleTransport;
    private readonly AppUpdateService _updates;
    private readonly CustomerDisplayController _customerDisplay;
    /// <summary>
    /// Table ids that have a pending staff call; while the set is non-empty, each tick of the ring
    /// timer plays the "ring" sound.
    /// </summary>
    private readonly HashSet<int> _staffCallTableIds = [];
    /// <summary>
    /// Its Tick handler is attached at the end of the constructor and does nothing while no staff
    /// call is pending.
    /// </summary>
    private readonly DispatcherTimer _staffCallRingTimer = new()
    {
        Interval = TimeSpan.FromSeconds(30),
    };
    private readonly DailySequenceService _dailySeq = new();
    /// <summary>
    /// Open table orders keyed by table id; the constructor adds only orders that have at least one
    /// item.
    /// </summary>
    private readonly Dictionary<int, PosOrder> _ordersByTable = [];
    private readonly Dictionary<int, PosOrder> _ordersByTakeout = [];
    /// <summary>
    /// A semaphore with a single slot, so at most one holder can be inside a guarded section at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private bool _confirmingOrder;
    private bool _menuPanelOpen;
    private int _moveFromTableId = -1;
    private PosTakeout? _selectedTakeout;
    private int _selectedTab;
    private int _selectedCategoryId;
    private bool _categoryPanelOpen = true;
    private bool _moreMenuOpen;
    /// <summary>
    /// Starts at 1; the constructor sets it back to 1 when tables are off, and
    /// SetReceiptOrMenuCommand changes it from a numeric string.
    /// </summary>
    private int _receiptOrMenu = 1;
    private bool _showReceiptItems;
    private int _selectedSellerPersonId;
    private readonly List<MenuCardViewModel> _allMenus = [];
    private string _clockDate = "";
    private string _clockTime = "";
    private string _noticeMessage = "";
    private string _searchMenu = "";
    private string _selectedMenuGroup = "R";
    private string _selectedMenuChannel = "R";
    private string _receiptTitle = "";
    private string _receiptItemsKey = "";
    private bool _printingQrOrders;
    private int _preOrderCount;
    private int _reservationCount;
    private int _qrOrderCount;
    private int _unreadErrorCount;
    private DateTime _lastPayTapDisabledLog = DateTime.MinValue;
    private bool _autoQrRunning;
    private PosTicket? _selectedTicket;
    private int _queueWaiting;
    private int _queueCalled;
    private bool _isPrinting;
    private PosCustomer? _selectedCustomer;
    private readonly HashSet<int> _qrOrderKeys = [];
    private readonly QrOrderAppliedStore _qrOrderApplied = new();
    /// <summary>
    /// Created incomplete, so its Task stays pending until something sets a result on it;
    /// LoadInitialTakeoutsAsync is started from the constructor.
    /// </summary>
    private readonly TaskCompletionSource _initialTakeoutsLoaded = new();
    private readonly HashSet<int> _preOrderKeys = [];
    /// <summary>
    /// Polling intervals: online every 10 s, pre-orders every 50 s, print-error sound every 15 s,
    /// reservations every 60 s, delivery every 15 s.
    /// </summary>
    private readonly DispatcherTimer _onlineTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10),
    };
    private readonly DispatcherTimer _preOrderTimer = new()
    {
        Interval = TimeSpan.FromSeconds(50),
    };
    private readonly DispatcherTimer _printErrorSoundTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15),
    };
    private readonly DispatcherTimer _reservationTimer = new()
    {
        Interval = TimeSpan.FromSeconds(60),
    };
    private readonly ReservationAlarmState _reservationAlarm = new();
    private string _windowSizeText = "";
    private readonly HashSet<string> _qrWarnedKeys = [];
    private readonly Dictionary<int, decimal> _preOrderOnlineGrandTotal = [];
    /// <summary>
    /// Keyed by the pair of MainId and Type, so two tickets with the same MainId but different Type
    /// are held as separate orders.
    /// </summary>
    private readonly Dictionary<(string MainId, int Type), PosOrder> _ordersByTicket = [];
    /// <summary>
    /// Set once at construction to the first day of the current month; for example, a view model
    /// built on 17 March starts at 1 March.
    /// </summary>
    private DateTime _reservationMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _reservationSelected = DateTime.Today;
    private string _queueKeyword = "";
    private string _queueNotice = "";
    private List<QueueTicketRowViewModel> _queueAll = [];
    private readonly List<PosCustomer> _customers = [];
    private string _memberKeyword = "";
    private readonly Dictionary<int, PreOrderOnlineInfo> _preOrderOnline = [];
    private readonly HashSet<int> _riderWaitAlerted = [];
    private readonly HashSet<int> _autoCancelPending = [];
    private readonly DispatcherTimer _deliveryTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15),
    };
    private bool _deliveryPolling;
    private string _businessFlagsDay = "";
    private string _autoOpenedDay = "";

    public string AppTitle { get; } = AppVersion.MenuTitle;

    public TableFloorViewModel Floor { get; }

    public ObservableCollection<MainTabItemViewModel> Tabs { get; } = [];

    public ObservableCollection<ZoneChipViewModel> ZoneChips { get; } = [];

    public ObservableCollection<CategoryChipViewModel> Categories { get; } = [];

    public ObservableCollection<MenuCardViewModel> VisibleMenus { get; } = [];

    public ObservableCollection<ReceiptLineViewModel> ReceiptLines { get; } = [];

    public ObservableCollection<TakeoutCardViewModel> Takeouts { get; } = [];

    public ObservableCollection<TicketCardViewModel> Tickets { get; } = [];

    public ObservableCollection<ReservationDayViewModel> ReservationDays { get; } = [];

    public ObservableCollection<ReservationListRowViewModel> ReservationRows { get; } = [];

    public ObservableCollection<QueueTicketRowViewModel> QueueRows { get; } = [];

    public ObservableCollection<PosCustomer> MemberMatches { get; } = [];

    public ObservableCollection<OrderCancelStaff> Sellers { get; } = [];

    public Branch Branch { get; }

    public string BranchName { get; }

    public int BranchSn { get; }

    public bool ShowMdCp { get; }

    public bool ShowUnpaid { get; }

    public bool MenuWithImage { get; }

    public bool UseOutstanding { get; }

    public bool UseQrPrint { get; }

    public bool IsMartOnly { get; }

    public string MoreMenuGroupTitle => IsMartOnly ? "MENU" : "MENU & TABLES";

    public MiniMartViewModel MiniMart { get; }

    public string SubtotalText { get; private set; } = "RM 0.00";

    public string DiscountText { get; private set; } = "RM 0.00";

    public string SstText { get; private set; } = "RM 0.00";

    public string ServiceChargeText { get; private set; } = "RM 0.00";

    public string TotalText { get; private set; } = "RM 0.00";

    public string RoundedTotalText { get; private set; } = "RM 0.00";

    public bool DoneOpenBusiness { get; private set; }

    public bool ClosedBusiness { get; private set; }

    public bool ShowOpenDot => !DoneOpenBusiness;

    public bool ShowCloseDot => !ClosedBusiness;

    /// <summary>
    /// The setter raises the dependent visibility properties only when the value actually changes,
    /// because SetProperty returns false for an unchanged value.
    /// </summary>
    public bool CategoryPanelOpen
    {
        get => _categoryPanelOpen;
        private set
        {
            if (SetProperty(ref _categoryPanelOpen, value))
            {
                RaiseCategoryPanelVisibility();
            }
        }
    }

    /// <summary>
    /// Computed from the live Categories count, so RaiseCategoryPanelVisibility must run after
    /// Categories changes. With 3 categories only the strip shows; with 4 the side panel or its tab
    /// is used.
    /// </summary>
    public bool UseCategoryPanel => Categories.Count >= 4;

    /// <summary>
    /// The panel and its collapsed tab are mutually exclusive: both need the add-menu segment and
    /// at least 4 categories, and CategoryPanelOpen picks which one shows.
    /// </summary>
    public bool ShowCategoryPanel => IsAddMenuSegment && UseCategoryPanel && CategoryPanelOpen;

    public bool ShowCategoryPanelTab => IsAddMenuSegment && UseCategoryPanel && !CategoryPanelOpen;

    public bool ShowCategoryStrip => IsAddMenuSegment;

    /// <summary>
    /// Raises change notices for every computed visibility property, since WPF bindings cannot
    /// detect changes to expression-bodied properties on their own.
    /// </summary>
    private void RaiseCategoryPanelVisibility()
    {
        RaisePropertyChanged(nameof(UseCategoryPanel));
        RaisePropertyChanged(nameof(ShowCategoryPanel));
        RaisePropertyChanged(nameof(ShowCategoryPanelTab));
        RaisePropertyChanged(nameof(ShowCategoryStrip));
    }

    public PellaVex.Helpers.RelayCommand<TableSlotViewModel> SelectTableCommand { get; }

    public PellaVex.Helpers.RelayCommand<TableSlotViewModel> DoubleClickTableCommand { get; }

    public PellaVex.Helpers.RelayCommand<MainTabItemViewModel> SelectTabCommand { get; }

    public PellaVex.Helpers.RelayCommand<ZoneChipViewModel> SelectZoneCommand { get; }

    public PellaVex.Helpers.RelayCommand<CategoryChipViewModel> SelectCategoryCommand { get; }

    public PellaVex.Helpers.RelayCommand ToggleCategoryPanelCommand { get; }

    public PellaVex.Helpers.RelayCommand<MenuCardViewModel> SelectMenuCommand { get; }

    public PellaVex.Helpers.RelayCommand<string> SelectMenuGroupCommand { get; }

    public PellaVex.Helpers.RelayCommand<string> SelectMenuChannelCommand { get; }

    public PellaVex.Helpers.RelayCommand<string> PlaceholderCommand { get; }

    public PellaVex.Helpers.RelayCommand<TableSlotViewModel> TableInfoCommand { get; }

    public PellaVex.Helpers.RelayCommand ToggleLayoutModeCommand { get; }

    public PellaVex.Helpers.RelayCommand ToggleMoreCommand { get; }

    public PellaVex.Helpers.RelayCommand LogoutCommand { get; }

    public PellaVex.Helpers.RelayCommand ExitCommand { get; }

    public PellaVex.Helpers.RelayCommand<string> SetReceiptOrMenuCommand { get; }

    public MainPosViewModel(
        Branch branch,
        MenuResource resource,
        AuthService auth,
        IAppNavigator navigator,
        SystemOptionService optionService,
        TableFloorData floorData,
        LocalPosRepository local,
        IReadOnlyList<TableWithOrder> joinedTables,
        PaymentService payment,
        UnsyncedSaleService unsynced,
        SessionService session,
        IPaymentPrompt paymentPrompt,
        PrintOrchestrator print,
        PrinterStore printerStore,
        PrinterService printerService,
        PosSyncService posSync,
        SaleRepository saleRepo,
        ISaleTransport saleTransport,
        AppUpdateService updates)
    {
        _auth = auth;
        _navigator = navigator;
        _optionService = optionService;
        // The options are loaded once here, and every option-driven flag below reads this
        // snapshot, so later option changes do not update these get-only properties.
        _options = optionService.Load();
        _resource = resource;
        _local = local;
        _payment = payment;
        _unsynced = unsynced;
        _session = session;
        _paymentPrompt = paymentPrompt;
        _print = print;
        // Gives the print orchestrator a callback into this view model to resolve the zone targets
        // for order slips.
        _print.OrderSlipZoneResolver = ResolveOrderSlipZoneTargets;
        _printerStore = printerStore;
        _printerService = printerService;
        _posSync = posSync;
        _saleRepo = saleRepo;
        _saleTransport = saleTransport;
        _updates = updates;

        Branch = branch;
        BranchName = branch.Name;
        BranchSn = branch.Sn;
        ShowMdCp = branch.BusinessType == 3;
        ShowUnpaid = _options.ShowSalePrice;
        MenuWithImage = _options.MenuWithImage;
        UseOutstanding = _options.UseOutstanding;
        UseQrPrint = _options.UseQrPrint;
        IsMartOnly = MiniMartCatalog.IsMartOnly(branch.ServiceType);
        MiniMart = new MiniMartViewModel(
            resource.Items, branch, _options, local, payment, paymentPrompt, session, print);
        Floor = new TableFloorViewModel(floorData, _options, branch.Sn);

        // Restores open orders from the joined table rows; a row flagged OrderMissing is only
        // logged and its table gets no entry.
        foreach (TableWithOrder joined in joinedTables)
        {
            if (joined.OrderMissing)
            {
                AppLog.Warn(
                    $"[DB] Missing order orderId={joined.Table.OrderId} tableId={joined.Table.Id}");
            }

            // Orders with no items are skipped, so such tables start without an entry in
            // _ordersByTable.
            if (joined.Order != null && joined.Order.Items.Count > 0)
            {
                // The saved amount is kept before Recalc overwrites AmountDue, so the two can be
                // compared.
                var saved = joined.Order.AmountDue;
                _orders.Recalc(joined.Order, Branch, _options, EnumTab.Table, _resource.Items);
                // A gap larger than 0.01 is only logged, and the recalculated order is still
                // stored. For example, saved 25.50 and calculated 25.55 differ by 0.05 and are
                // logged, while a gap of exactly 0.01 is not.
                if (Math.Abs(joined.Order.AmountDue - saved) > 0.01m)
                {
                    AppLog.Warn(
                        $"[DB] Recalc mismatch tableId={joined.Table.Id} saved={saved} calc={joined.Order.AmountDue}");
                }

                _ordersByTable[joined.Table.Id] = joined.Order;
            }
        }

        List<TableZone> zones = Floor.Zones.ToList();
        // Marks the first and last chip for edge styling; with a single zone that chip is both
        // first and last, and with no zones no chips are added.
        for (int i = 0; i < zones.Count; i++)
        {
            ZoneChips.Add(new ZoneChipViewModel(zones[i])
            {
                IsFirst = i == 0,
                IsLast = i == zones.Count - 1,
            });
        }

        // Zone chips, tabs and menus are built before a tab is chosen, so SyncTabs has tab items
        // to update.
        SyncZoneChips();
        BuildTabs();
        BuildMenus();

        // Written to the field directly, which raises no change notice; SyncTabs on the next line
        // brings the tab items into line with it.
        _selectedTab = !_options.UseTable ? EnumTab.Takeout : EnumTab.Table;
        SyncTabs();

        // The customer display is created after the options and branch are set, because its
        // controller takes both.
        _customerDisplay = new CustomerDisplayController(Branch, _options);
        _customerDisplay.ViewModel.PropertyChanged += OnCustomerDisplayChanged;
        // Fire-and-forget: the task returned by PayAsync is discarded, so any error it raises is
        // not observed here.
        _customerDisplay.PaymentRequested += method => _ = PayAsync(method);
        // The mart cart is mirrored to the customer display only in mart-only mode.
        if (IsMartOnly)
        {
            MiniMart.CartChanged += cart => _customerDisplay.ShowMartCart(cart);
        }

        SelectTableCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(OnSelectTable);
        DoubleClickTableCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(OnDoubleClickTable);
        SelectTabCommand = new PellaVex.Helpers.RelayCommand<MainTabItemViewModel>(OnSelectTab);
        SelectZoneCommand = new PellaVex.Helpers.RelayCommand<ZoneChipViewModel>(OnSelectZone);
        SelectCategoryCommand = new PellaVex.Helpers.RelayCommand<CategoryChipViewModel>(OnSelectCategory);
        ToggleCategoryPanelCommand = new PellaVex.Helpers.RelayCommand(() => CategoryPanelOpen = !CategoryPanelOpen);
        SelectMenuCommand = new PellaVex.Helpers.RelayCommand<MenuCardViewModel>(OnSelectMenu);
        SelectMenuGroupCommand = new PellaVex.Helpers.RelayCommand<string>(OnSelectMenuGroup);
        SelectMenuChannelCommand = new PellaVex.Helpers.RelayCommand<string>(OnSelectMenuChannel);
        PlaceholderCommand = new PellaVex.Helpers.RelayCommand<string>(OnPlaceholder);
        TableInfoCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(OnTableInfo);
        ToggleLayoutModeCommand = new PellaVex.Helpers.RelayCommand(ToggleLayoutMode);
        // The table edit commands are refreshed only when the more menu opens, not when it closes.
        ToggleMoreCommand = new PellaVex.Helpers.RelayCommand(() =>
        {
            MoreMenuOpen = !MoreMenuOpen;
            if (MoreMenuOpen)
            {
                RefreshTableEditCommands();
            }
        });
        PreviewPosScreenCommand = new PellaVex.Helpers.RelayCommand<string>(TogglePosScreenPreview);
        LogoutCommand = new PellaVex.Helpers.RelayCommand(Logout);
        // Stops sync and disposes the customer display before asking the navigator to exit.
        ExitCommand = new PellaVex.Helpers.RelayCommand(() =>
        {
            _posSync.Stop();
            _customerDisplay.Dispose();
            _navigator.RequestExit();
        });

        SetReceiptOrMenuCommand = new PellaVex.Helpers.RelayCommand<string>(value =>
        {
            // A value that is not an integer is ignored and leaves ReceiptOrMenu unchanged.
            if (int.TryParse(value, out int mode))
            {
                ReceiptOrMenu = mode;
            }
        });
        IncreaseQtyCommand = new PellaVex.Helpers.RelayCommand<ReceiptLineViewModel>(line => ChangeLineQty(line, 1));
        DecreaseQtyCommand = new PellaVex.Helpers.RelayCommand<ReceiptLineViewModel>(line => ChangeLineQty(line, -1));
        RemoveReceiptLineCommand = new PellaVex.Helpers.RelayCommand<ReceiptLineViewModel>(RemoveReceiptLine);
        // All three payment commands share the CanPay guard and differ only in the method string
        // passed to PayAsync.
        PayCashCommand = new PellaVex.Helpers.RelayCommand(() => PayAsync("Cash"), CanPay);
        PayCardCommand = new PellaVex.Helpers.RelayCommand(() => PayAsync("Card"), CanPay);
        PayEPayCommand = new PellaVex.Helpers.RelayCommand(() => PayAsync("E-Pay"), CanPay);
        OpenCustomerDisplayCommand = new PellaVex.Helpers.RelayCommand(OpenCustomerDisplay, CanOpenCustomerDisplay);
        ToggleReceiptItemsCommand = new PellaVex.Helpers.RelayCommand(ToggleReceiptItems, () => HasReceiptItems);
        ConfirmOrderCommand = new PellaVex.Helpers.RelayCommand(() => ConfirmOrderAsync(), CanConfirmOrder);
        CancelOrderCommand = new PellaVex.Helpers.RelayCommand(() => CancelOrderAsync(), CanCancelOrder);
        DiscardUnconfirmedCommand = new PellaVex.Helpers.RelayCommand(DiscardUnconfirmed);
        HideMenuPanelCommand = new PellaVex.Helpers.RelayCommand(HideMenuPanel);
        OpenCashDrawerCommand = new PellaVex.Helpers.RelayCommand(() => OpenCashDrawerAsync());
        PrinterSettingsCommand = new PellaVex.Helpers.RelayCommand(OpenPrinterSettings);
        PrinterHealth = new PrinterHealthViewModel(_audio);
        PrinterHealthCommand = new PellaVex.Helpers.RelayCommand(() => PrinterHealthWindow.Show(PrinterHealth));
        ReprintLastCommand = new PellaVex.Helpers.RelayCommand(() => ReprintLastAsync());
        SalesListCommand = new PellaVex.Helpers.RelayCommand(OpenSalesList);
        CreateTakeoutCommand = new PellaVex.Helpers.RelayCommand(() => CreateTakeoutAsync());
        SelectTakeoutCommand = new PellaVex.Helpers.RelayCommand<TakeoutCardViewModel>(OnSelectTakeout);
        OpenDiscountPadCommand = new PellaVex.Helpers.RelayCommand(OpenDiscountPad);
        // Both discount commands pass a type code to ChangeDisType: "0" for percent and "1" for
        // cash.
        SetDiscountPercentCommand = new PellaVex.Helpers.RelayCommand(() => ChangeDisType("0"));
        SetDiscountCashCommand = new PellaVex.Helpers.RelayCommand(() => ChangeDisType("1"));
        StartMoveTableCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(StartMoveTable);
        JoinTablesCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(slot => JoinTablesAsync(slot));
        ReleaseJoinCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(slot => ReleaseJoinAsync(slot));
        RenameTableCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(slot => RenameTableAsync(slot));
        ChangeTableTextColorCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(slot => ChangeTableTextColorAsync(slot));
        ChangeToTakeoutCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(slot => ChangeToTakeoutAsync(slot));
        ReprintTableOrderCommand = new PellaVex.Helpers.RelayCommand<TableSlotViewModel>(slot => ReprintTableOrderAsync(slot));
        ReprintTakeoutCommand = new PellaVex.Helpers.RelayCommand<TakeoutCardViewModel>(card => ReprintTakeoutAsync(card));
        CancelTakeoutCommand = new PellaVex.Helpers.RelayCommand<TakeoutCardViewModel>(card => CancelTakeoutAsync(card));
        CompleteTakeoutCommand = new PellaVex.Helpers.RelayCommand<TakeoutCardViewModel>(card => CompleteTakeoutAsync(card));
        // Occupancy changes on the floor refresh the table edit commands so their enabled state
        // follows which tables are occupied.
        InitOperations();
        Floor.OccupancyChanged += (_, _) => RefreshTableEditCommands();
        InitOnlineActions();
        RefreshBusinessFlagsAsync();
        // With tables on, the floor's default table is selected as a non-user action. Otherwise
        // the view switches ReceiptOrMenu to 1 with no table selected.
        if (_options.UseTable)
        {
            ApplyTableSelection(Floor.SelectDefault(), fromUser: false);
        }
        else
        {
            ReceiptOrMenu = 1;
        }

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => TickClock();
        // The first tick runs right away so the date and time text are filled before the first
        // one-second interval passes.
        TickClock();
        _clock.Start();

        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        // One-shot: the handler stops its own timer before clearing the message, so each notice
        // shows for 2.5 seconds after the timer is started.
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            NoticeMessage = "";
        };

        RefreshUnsyncedAsync();
        _tablesStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _tablesStatusTimer.Tick += (_, _) => SyncTablesStatusAsync();
        _tablesStatusTimer.Start();
        // Table status is synced once now and then every 30 minutes; unsynced sales get no
        // immediate sync here, so their first timed attempt comes 30 minutes in.
        SyncTablesStatusAsync();
        _unsyncedSalesTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _unsyncedSalesTimer.Tick += (_, _) => SyncUnsyncedSalesAsync();
        _unsyncedSalesTimer.Start();
        LoadInitialTakeoutsAsync();
        // The host is attached before Start, so the sync service has this view model to call back
        // into once it runs.
        _posSync.Attach(this);
        _posSync.Start();
        // Subscribing before RefreshPrinterHealth means status changes raised after the first
        // refresh still reach the health view; the keep-alive interval comes from the options.
        _printerService.LanProbeStatusChanged += OnLanProbeStatusChanged;
        RefreshPrinterHealth();
        _printerService.StartLanKeepAlive(_options.LanKeepAliveIntervalSec);
        // The ring plays only while at least one staff-call table id is pending; an empty set
        // makes the tick a no-op.
        _staffCallRingTimer.Tick += (_, _) =>
        {
            if (_staffCallTableIds.Count > 0)
            {
                _audio.Play("ring");
            }
        };
    }
}
