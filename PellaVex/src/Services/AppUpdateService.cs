/*
 * Checks a remote update manifest and, when a newer version is allowed by the stored update
 * policy, starts an external updater and shuts the running app down. Both public entry points go
 * through CheckAsync. CheckAsync first reports the running version to the backend once per branch
 * and version, then fetches the manifest, refuses downgrades, consults the failure state and
 * launches the updater. Two interlocked flags are shared across calls: _autoStarted lets the
 * silent startup check run once per instance, and _busy drops any check that arrives while another
 * is running. Errors are logged and swallowed so the app keeps running.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PellaVex.Helpers;
using SytaNorUpdate;

namespace PellaVex.Services;

/// <summary>啟動/手動檢查更新入口。</summary>
public sealed class AppUpdateService
{
    private readonly RestApiService _api;
    private readonly SessionService _session;
    private readonly string _manifestUrl;
    private readonly string _workDirectory;
    /// <summary>
    /// 0 when idle and 1 while a CheckAsync run owns the check; the owning run resets it in its
    /// finally block.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Set to 1 by the first CheckForUpdateAsync call and never reset, so later calls on this
    /// instance do nothing.
    /// </summary>
    private int _autoStarted;

    public AppUpdateService(RestApiService api, SessionService session)
        : this(api, session, "https://pos-updates.example/download/win/manifest.json", UpdaterPaths.DefaultRoot)
    {
    }

    public AppUpdateService(RestApiService api, SessionService session, string manifestUrl, string workDirectory)
    {
        _api = api;
        _session = session;
        _manifestUrl = manifestUrl;
        _workDirectory = workDirectory;
    }

    /// <summary>
    /// Set only after the updater process has started; from then on every CheckAsync call returns
    /// at once.
    /// </summary>
    public bool IsShuttingDown { get; private set; }

    /// <summary>菜單「檢查更新」：略過程式內 update-state 略過狀態</summary>
    public void StartManualUpdate() => _ = CheckAsync(manual: true);

    /// <summary>MainWindow 第一次顯示後靜默檢查</summary>
    public Task CheckForUpdateAsync()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and runs the check;
        // later callers get an already completed task.
        if (Interlocked.Exchange(ref _autoStarted, 1) == 1)
            return Task.CompletedTask;
        return CheckAsync(manual: false);
    }

    private async Task CheckAsync(bool manual)
    {
        // A caller that finds the flag already 1 returns before the try block, so its finally does
        // not clear the flag held by the running check.
        if (IsShuttingDown || Interlocked.Exchange(ref _busy, 1) == 1)
            return;
        try
        {
            // The version report runs before the manifest fetch; an exception from it reaches the
            // outer catch and ends this check without fetching the manifest.
            await ReportAppVersionIfNeededAsync().ConfigureAwait(false);

            UpdateManifest manifest;
            try
            {
                // A new client with an 8-second timeout is created for each check, and both
                // objects are disposed when this block ends.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                using var client = new HttpPayloadSource(_manifestUrl, http);
                manifest = await client.GetManifestAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                UpdateLog.Error(_workDirectory,
                    "manifest check failed. POS keeps running. " + _manifestUrl, ex);
                AppLog.Warn("[Update] manifest check failed: " + ex.Message);
                // Returning here still runs the outer finally, so _busy is cleared and a later
                // check can retry.
                return;
            }

            var local = AppVersion.Current;
            var state = UpdateStateStore.Load(UpdaterPaths.StateFile(_workDirectory));
            // A positive result means the local version is newer. For example, local 0.5.6 against
            // manifest 0.5.5 is skipped, whether or not the check is manual.
            if (VersionCompare.Compare(local, manifest.Version) > 0)
            {
                UpdateLog.Info(_workDirectory, "Local " + local + " is newer than " + manifest.Version + ". Skip downgrade.");
                return;
            }
            // The manual flag is passed on. The tests show that a manual check may retry a version
            // recorded as failed, while an automatic check may not.
            if (!UpdatePolicy.ShouldAttempt(local, manifest.Version, state, manual))
            {
                UpdateLog.Info(_workDirectory, "Skip server=" + manifest.Version + " local=" + local + " manual=" + manual + " lastFailed=" + state.LastFailedVersion);
                return;
            }

            UpdateLog.Info(_workDirectory, "Update " + local + " -> " + manifest.Version);
            // Trailing directory separators are trimmed before the path is given to the launcher
            // and used to look for Updater.exe.
            var posDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var started = UpdaterLauncher.TryStart(posDir, _workDirectory, _manifestUrl, manifest.Version);
            if (!started)
            {
                // When the updater executable is missing, no failure is recorded, so the next
                // automatic check will try the same version again.
                if (!File.Exists(Path.Combine(posDir, "Updater.exe")))
                {
                    UpdateLog.Info(_workDirectory, "Updater.exe is absent. Continue current POS.");
                    return;
                }
                // A launch failure with the executable present records the version as failed. This
                // blocks automatic attempts at that manifest version until the server offers a
                // different one.
                UpdateStateStore.MarkFailed(UpdaterPaths.StateFile(_workDirectory), manifest.Version);
                return;
            }

            // The flag is set before shutdown so that any check arriving in between returns
            // immediately.
            IsShuttingDown = true;
            // Earlier awaits used ConfigureAwait(false), so work on the WPF application and window
            // is marshalled back to the UI thread.
            UiThread.Invoke(ClosePos);
        }
        catch (Exception ex)
        {
            UpdateLog.Error(_workDirectory, "update check failed", ex);
            AppLog.Warn("[Update] check failed: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private static void ClosePos()
    {
        // AllowClose is called on the main window only when it is a MainWindow; Shutdown runs in
        // either case.
        if (Application.Current?.MainWindow is MainWindow w)
            w.AllowClose();
        Application.Current?.Shutdown();
    }

    /// <summary>OPS：POST /Config/app_version — 只報版本，不查新版二進位</summary>
    private async Task ReportAppVersionIfNeededAsync()
    {
        // The value is 0 when no branch is selected.
        var branchSn = _session.CurrentBranch?.Sn ?? 0;
        var token = _session.AccessToken;
        // The report is skipped only when there is both no token and no branch; either one alone
        // is enough to send it.
        if (string.IsNullOrEmpty(token) && branchSn <= 0) return; // 未登入無 branch，略過

        var version = AppVersion.Current;
        var marker = AppPaths.GetFile("app-version-reported.txt");
        // For example, branch 12 running 0.5.3 gives "12|0.5.3|win". When the marker file already
        // holds that exact text, nothing is posted.
        var signature = $"{branchSn}|{version}|win";
        try
        {
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == signature)
                return;
        }
        catch (Exception ex)
        {
            // A failed marker read is not fatal; the code falls through and posts the report
            // again.
            AppLog.Warn("[Update] report marker read failed: " + ex.Message);
        }

        var fields = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
        {
            new("p_app", "cashier_win"),
            new("p_version", version),
            new("p_build", "win")
        };
        // The branch field is sent only for a positive serial; a token without a branch reports
        // only app, version and build.
        if (branchSn > 0)
            fields.Add(new("p_branch_sn", branchSn.ToString()));

        var resp = await _api.PostFormAsync(
            "/Config/app_version",
            fields,
            token).ConfigureAwait(false);
        // On failure the marker is not written, so the next check reports again.
        if (!resp.Status)
        {
            AppLog.Warn("[Update] report failed: " + resp.Error);
            return;
        }
        try
        {
            // The marker is written only after a successful post. If this write fails, the same
            // signature is reported again on the next check.
            AppPaths.EnsureDirectory();
            File.WriteAllText(marker, signature);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Update] report marker write failed: " + ex.Message);
        }
    }
}
