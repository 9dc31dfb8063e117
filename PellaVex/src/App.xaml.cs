/*
 * Starts the app with a single running copy and stops there if another copy holds the gate. A
 * later launch instead signals the running copy to check for updates, then exits. On a first
 * launch it builds the services by hand, sharing one HttpClient and one SessionService, and passes
 * them to the shell view model. It then shows the main window and starts restoring the session.
 * Unhandled errors from the dispatcher, unobserved tasks or startup itself go to the log, the
 * error reporter, a text file and a native message box.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.Services;
using PellaVex.ViewModels;
using PellaVex.Views;

namespace PellaVex;

public partial class App : Application
{
    /// <summary>
    /// True only while ReportCrash is running, so a second error raised while the message box is up
    /// is not reported again.
    /// </summary>
    private static bool _reportedCrash;
    /// <summary>
    /// Held in a field for the whole run, so the single-instance gate stays owned until the process
    /// ends.
    /// </summary>
    private Mutex? _instanceMutex;
    private EventWaitHandle? _recheckUpdate;
    private CancellationTokenSource? _recheckCts;

    /// <summary>Named event — another launch sets it to check for updates now.</summary>
    public const string RecheckUpdateEventName = @"Local\MineTix.PellaVex.RecheckUpdate";

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Marking the exception handled keeps the app running after the crash dialog instead of
        // letting WPF end the process.
        DispatcherUnhandledException += (_, args) =>
        {
            ReportCrash(args.Exception);
            args.Handled = true;
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ErrorReporter.Post("[Unobserved] " + args.Exception.GetBaseException());
            args.SetObserved();
        };

        try
        {
            // Can block startup for up to about 10 seconds (20 tries, 500 ms apart) while an
            // exiting copy lets go.
            if (!TryAcquireInstanceMutex(out _instanceMutex))
            {
                // A copy is running — ask it to check for updates and close this launch.
                SignalRunningInstanceToUpdate();
                Shutdown();
                return;
            }
            // This one client is shared by the REST service and the database service; the
            // User-Agent header set here goes with every request sent through it.
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("PellaVex/" + AppVersion.Current + " (Windows)");
            var session = new SessionService();
            var deviceIdService = new DeviceIdService();
            var rest = new RestApiService(httpClient, session);
            ErrorReporter.Init(rest, session);
            var auth = new AuthService(rest, session, deviceIdService);
            var menus = new MenuResourceService(rest, session);
            var options = new SystemOptionService();
            var layout = new LayoutStoreService();
            var tables = new TableDataService(layout);
            var database = new DatabaseService(null, httpClient, null, true);
            var localRepository = new LocalPosRepository(database);
            var saleRepository = new SaleRepository(database);
            var saleSequences = new SaleSequenceService();
            var saleApi = new SaleApiService(rest);
            var unsyncedSales = new UnsyncedSaleService(saleRepository, saleApi);
            var menuLocalSync = new MenuLocalSyncService(database);
            var posLocalBootstrap = new PosLocalBootstrap(
                database,
                localRepository,
                menuLocalSync,
                tables,
                saleRepository,
                saleSequences,
                unsyncedSales,
                saleApi,
                session);
            var updates = new AppUpdateService(rest, session);
            // Started only after this copy owns the mutex, so only the running copy listens for
            // recheck signals from later launches.
            WatchRecheckUpdate(updates);
            var billingWarning = new BillingWarningService(rest, session);
            var shell = new ShellViewModel(auth, menus, session, options, posLocalBootstrap, updates, billingWarning);
            // The token is thrown away; the call is made so the device token exists before the
            // session is restored.
            _ = deviceIdService.GetOrCreateDeviceToken();

            var window = new MainWindow
            {
                DataContext = shell
            };
            // Sets a default position and size; MainWindowLayout.Apply then overrides them from
            // the saved options.
            PlaceOnPrimaryScreen(window);
            MainWindowLayout.Apply(window, options.Load());
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Stops the recheck watcher loop and closes the customer display when the app exits.
            Exit += (_, _) =>
            {
                _recheckCts?.Cancel();
                CustomerDisplayController.Shutdown();
            };

            window.Show();
            window.Activate();
            DesktopShortcut.Ensure();
            // Runs last, after the window is visible, so the shell has a window on screen while
            // the session loads.
            shell.BeginSessionRestore();
        }
        catch (Exception ex)
        {
            ReportCrash(ex);
            // Exit code -1 marks a failed startup; the services built so far are not disposed.
            Shutdown(-1);
        }
    }

    /// <summary>Single-instance gate: retry briefly because a closing copy may not have
    /// released the mutex yet. False when another copy still holds it afterwards.</summary>
    private static bool TryAcquireInstanceMutex(out Mutex? mutex)
    {
        // WaitOne(0) does not block; waiting comes only from the Sleep between attempts. On
        // failure the mutex is disposed and the out value set to null, so the caller stores
        // nothing.
        mutex = new Mutex(false, @"Local\MineTix.PellaVex");
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                if (mutex.WaitOne(0))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                return true; // the previous owner exited without releasing — we own it now
            }

            Thread.Sleep(500);
        }

        mutex.Dispose();
        mutex = null;
        return false;
    }

    private static void SignalRunningInstanceToUpdate()
    {
        try
        {
            // Opens the event the running copy created, or creates it if absent. An auto-reset Set
            // wakes exactly one waiter. Errors are only logged, because this launch shuts down
            // either way.
            using var handle = new EventWaitHandle(false, EventResetMode.AutoReset, RecheckUpdateEventName);
            handle.Set();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Update] recheck signal failed: {ex.Message}");
        }
    }

    /// <summary>Wait for re-launch signals on a background thread and start an update
    /// check for each one.</summary>
    private void WatchRecheckUpdate(AppUpdateService updates)
    {
        // The 500 ms wait timeout lets the loop see cancellation from the Exit handler within half
        // a second. The token is checked again after a wake so no update starts during shutdown.
        // StartManualUpdate runs on a thread-pool thread, not the dispatcher.
        _recheckCts = new CancellationTokenSource();
        _recheckUpdate = new EventWaitHandle(false, EventResetMode.AutoReset, RecheckUpdateEventName);
        var token = _recheckCts.Token;
        var handle = _recheckUpdate;
        _ = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                if (handle.WaitOne(500) && !token.IsCancellationRequested)
                    updates.StartManualUpdate();
            }
        }, token);
    }

    private static void PlaceOnPrimaryScreen(Window window)
    {
        // WorkArea is the primary monitor minus the taskbar. Each side has a floor, so a 1366×728
        // area gives a 1366×768 window.
        var area = SystemParameters.WorkArea;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.WindowState = WindowState.Normal;
        window.Left = area.Left;
        window.Top = area.Top;
        window.Width = Math.Max(1024, area.Width);
        window.Height = Math.Max(768, area.Height);
    }

    private static void ReportCrash(Exception ex)
    {
        // The flag is cleared again after the message box closes. Later, separate crashes are
        // still reported; only errors during this report are dropped.
        if (_reportedCrash)
            return;
        _reportedCrash = true;
        AppLog.Error(ex.ToString());
        ErrorReporter.Post("[Crash] " + ex);
        try
        {
            // Writing the file is best effort; if it fails, the message box still appears.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PellaVex");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "startup-error.txt"), ex.ToString());
        }
        catch
        {
            // ignore
        }

        NativeMessageBox(
            "Error. Details: %LocalAppData%\\PellaVex\\startup-error.txt\n\n" + ex.Message,
            "PellaVex");
        _reportedCrash = false;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    private static void NativeMessageBox(string text, string caption) =>
        MessageBoxW(nint.Zero, text, caption, 0x00000010);
}
