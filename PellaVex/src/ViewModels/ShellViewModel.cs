/*
 * Switches the app's single current view between the login screen and the main POS screen, and
 * acts as the navigator those screens call back into. On construction it loads the saved session.
 * If that session is authenticated and has a branch, it only sets IsRestoring. The real restore
 * waits for BeginSessionRestore, which runs an update check, then loads the menu resource and
 * local bootstrap before building the POS view. A restore failure or a session expiry falls back
 * to ShowLogin, and ShowBillingWarning is re-raised whenever the view or the billing HasWarning
 * flag changes.
 */
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>전역 화면 스위처 — 로그인 → 메인 POS.</summary>
public sealed class ShellViewModel : ViewModelBase, IAppNavigator
{
    private readonly AuthService _auth;
    private readonly MenuResourceService _menuResource;
    private readonly SessionService _session;
    private readonly SystemOptionService _optionService;
    private readonly PosLocalBootstrap _bootstrap;
    private readonly AppUpdateService _updates;
    private object? _currentView;
    private bool _isRestoring;

    public ShellViewModel(AuthService auth, MenuResourceService menuResource, SessionService session,
                          SystemOptionService optionService, PosLocalBootstrap bootstrap,
                          AppUpdateService updates, BillingWarningService billingWarning)
    {
        _auth = auth;
        _menuResource = menuResource;
        _session = session;
        _optionService = optionService;
        _bootstrap = bootstrap;
        _updates = updates;
        BillingWarning = billingWarning;
        // Only HasWarning changes are forwarded, since ShowBillingWarning depends on that flag and
        // on CurrentView alone.
        BillingWarning.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BillingWarningService.HasWarning)) RaisePropertyChanged(nameof(ShowBillingWarning));
        };

        _session.SessionExpired += () =>
        {
            // Dispatcher.Invoke swaps to the login view on the UI thread; with no current
            // Application nothing happens.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => ShowLogin("Session expired. Please sign in again."));
        };

        _session.Load();
        if (_session.IsAuthenticated && _session.CurrentBranch != null)
        {
            // No view is set here, so CurrentView stays null until BeginSessionRestore finishes or
            // falls back to login.
            IsRestoring = true;
        }
        else
        {
            ShowLogin();
        }
    }

    /// <summary>보류 중인 세션 복원 시작 — 창 첫 렌더 후 호출. 업데이트 화면이 먼저 그려지도록 분리.</summary>
    public void BeginSessionRestore() => RestoreAfterUpdateCheckAsync();

    /// <summary>로그인 유지 시 홈 진입 직전 최신 버전 확인.</summary>
    private async System.Threading.Tasks.Task RestoreAfterUpdateCheckAsync()
    {
        await _updates.CheckForUpdateAsync().ConfigureAwait(true);
        // If the update check started a shutdown, the restore is skipped entirely.
        if (_updates.IsShuttingDown) return;
        // The session is checked again after the await rather than trusting the constructor's
        // earlier result.
        if (_session.IsAuthenticated && _session.CurrentBranch != null)
        {
            IsRestoring = true;
            await RestoreSessionAsync(_session.CurrentBranch).ConfigureAwait(true);
        }
    }

    public object? CurrentView
    {
        get => _currentView;
        private set
        {
            // SetProperty returns true only on an actual change, so ShowBillingWarning is
            // re-raised only when the view really switches.
            if (SetProperty(ref _currentView, value))
                RaisePropertyChanged(nameof(ShowBillingWarning));
        }
    }

    public BillingWarningService BillingWarning { get; }

    /// <summary>과금 경고는 POS 화면에만 노출 — 로그인(설정/계정변경) 화면은 숨김.</summary>
    public bool ShowBillingWarning => CurrentView is MainPosViewModel && BillingWarning.HasWarning;

    /// <summary>메인 창이 활성화될 때 — POS 화면일 때만 즉시 재확인(과금 결과는 그 때 갱신).</summary>
    public void OnWindowActivated()
    {
        // Matches ShowBillingWarning: the billing check is resumed only while the POS view is
        // current.
        if (CurrentView is MainPosViewModel) BillingWarning.OnResume();
    }

    public bool IsRestoring
    {
        get => _isRestoring;
        private set => SetProperty(ref _isRestoring, value);
    }

    public void ShowLogin(string? message = null)
    {
        // Clearing the flag here also ends the restoring state when a restore fails and lands on
        // login.
        IsRestoring = false;
        // A session that expires leaves the main screen without a logout: stop it the same way,
        // or its timers keep running and its LAN server keeps its port.
        (CurrentView as MainPosViewModel)?.Stop();
        CustomerDisplayController.Shutdown();
        var login = new LoginViewModel(_auth, _menuResource, this, _bootstrap);
        login.SetNotice(message);
        CurrentView = login;
        // The update check runs without being awaited and its task is discarded.
        _ = _updates.CheckForUpdateAsync();
    }

    public void ShowMainPos(Branch branch, MenuResource resource)
    {
        // Each call builds fresh payment, printer, print-log and sync services, so every POS view
        // gets its own instances; the bootstrap stores, auth, session, options and updates are
        // shared.
        var payment = new PaymentService(_bootstrap.Sales, _bootstrap.Local, _bootstrap.Transport, _bootstrap.Sequence);
        var printerStore = new PrinterStore();
        var printer = new PrinterService(printerStore, new DefaultPrinterSender(), new Views.WpfPrinterAlert());
        var printLog = new LastOrderStore();
        var posSync = new PosSyncService(new PosWsServer());
        var print = new PrintOrchestrator(printer, printLog, _bootstrap.Local, _bootstrap.Sales, posSync);
        CurrentView = new MainPosViewModel(branch, resource, _auth, this, _optionService,
            _bootstrap.FloorData, _bootstrap.Local, _bootstrap.JoinedTables, payment, _bootstrap.Unsynced,
            _session, new Views.WpfPaymentPrompt(), print, printerStore, printer, posSync,
            _bootstrap.Sales, _bootstrap.Transport, _updates);
        BillingWarning.Start();     // 과금 경고 — POS 진입 후부터 주기 조회
        _ = _updates.CheckForUpdateAsync();   // POS 진입 후에도 최신 버전 확인
    }

    public void RequestExit()
    {
        var window = System.Windows.Application.Current?.MainWindow as MainWindow;
        if (window != null)
        {
            // AllowClose is called before Close; when the main window isn't a MainWindow, the
            // application is shut down instead.
            window.AllowClose();
            window.Close();
        }
        else
        {
            System.Windows.Application.Current?.Shutdown();
        }
    }

    private async System.Threading.Tasks.Task RestoreSessionAsync(Branch branch)
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, which ShowMainPos and
            // the view-bound properties need.
            var resource = await _menuResource.LoadAsync().ConfigureAwait(true);
            if (!resource.Success)
            {
                ShowLogin(resource.Error ?? "Session restore failed");
                return;
            }

            // The bootstrap is initialized first because the POS view is built from its stores.
            await _bootstrap.InitializeAsync(resource.Resource).ConfigureAwait(true);
            ShowMainPos(branch, resource.Resource);
            // IsRestoring is cleared only after the POS view is in place.
            IsRestoring = false;
        }
        catch (Exception ex)
        {
            // Any exception in the restore path is logged, and its message is shown on the login
            // screen.
            AppLog.Error($"Session restore failed: {ex.Message}");
            ShowLogin(ex.Message);
        }
    }
}
