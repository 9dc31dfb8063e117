/*
 * Runs one update once the window has loaded: it checks the install folder, calls MarkFailed with
 * the hinted version, fetches the manifest, then passes it with a new payload source to
 * UpdateEngine while mirroring progress on screen. Manifest or engine exceptions are logged, shown
 * as failures and followed by a POS start. Every path except a missing install folder ends by
 * closing the window.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using SytaNorUpdate;

namespace SytaNorUpdater;

public partial class MainWindow : Window
{
    private readonly UpdaterArgs _args;

    public MainWindow(UpdaterArgs args)
    {
        _args = args;
        InitializeComponent();
        // Runs after Loaded so the named controls exist; the returned task is discarded, not
        // awaited.
        Loaded += (_, _) => _ = RunAsync();
    }

    private async Task RunAsync()
    {
        if (string.IsNullOrWhiteSpace(_args.InstallDirectory) || !Directory.Exists(_args.InstallDirectory))
        {
            UpdateLog.Error(_args.WorkDirectory, "Install directory is missing");
            ShowFailure();
            return;
        }

        if (!string.IsNullOrWhiteSpace(_args.VersionHint))
        {
            UpdateStateStore.MarkFailed(UpdaterPaths.StateFile(_args.WorkDirectory), _args.VersionHint);
        }

        UpdateManifest manifest;
        try
        {
            using var source = new HttpPayloadSource(_args.ManifestUrl);
            // ConfigureAwait(true) resumes on the UI thread, which the later Close and control
            // updates need.
            manifest = await source.GetManifestAsync(default).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            UpdateLog.Error(_args.WorkDirectory, "manifest download failed " + _args.ManifestUrl, ex);
            // An empty hint becomes "unknown" so the state file still gets a version string.
            var current = string.IsNullOrWhiteSpace(_args.VersionHint) ? "unknown" : _args.VersionHint;
            UpdateStateStore.MarkFailed(UpdaterPaths.StateFile(_args.WorkDirectory), current);
            ShowFailure();
            // The POS is started again even though the engine never ran.
            StartPos();
            Close();
            return;
        }

        // A separate source from the manifest one disposed above, kept alive until RunAsync
        // returns and handed to the engine as its Source.
        using var download = new HttpPayloadSource(_args.ManifestUrl);
        var engine = new UpdateEngine();
        UpdateResult result;
        try
        {
            result = await engine.RunAsync(new UpdateRequest
            {
                InstallDirectory = _args.InstallDirectory,
                WorkDirectory = _args.WorkDirectory,
                ManifestUrl = _args.ManifestUrl,
                LocalVersion = _args.VersionHint,
                Manifest = manifest,
                Source = download,
                Progress = OnProgress
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            UpdateLog.Error(_args.WorkDirectory, "updater crashed", ex);
            ShowFailure();
            StartPos();
            Close();
            return;
        }

        if (result.Success)
        {
            Headline.Text = "Update completed.";
            Detail.Text = "Starting POS...";
            Bar.Value = 100;
        }
        else if (result.PosStillRunning)
        {
            Headline.Text = "Update failed.";
            Detail.Text = "POS is still open. Close it and start POS again.";
        }
        else
        {
            ShowFailure();
        }

        // Leaves the final message visible for 600 ms before closing.
        await Task.Delay(600).ConfigureAwait(true);
        Close();
    }

    private void OnProgress(UpdateProgress progress)
    {
        // Progress may come from another thread; Dispatcher.Invoke re-runs this method on the UI
        // thread and blocks the caller until it finishes.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnProgress(progress));
            return;
        }

        Bar.Value = progress.Percent;
        // Unlisted phase names only move the bar.
        switch (progress.Phase)
        {
            case "download":
                Headline.Text = "Updating POS...";
                Detail.Text = "Downloading " + progress.Completed + " / " + progress.Total +
                              "\nPlease do not turn off the POS.";
                break;
            case "backup":
            case "verify":
            case "install":
            case "wait":
                Headline.Text = "Updating POS...";
                Detail.Text = "Please do not turn off the POS.";
                break;
            case "rollback":
            case "fail":
                ShowFailure();
                break;
            case "start":
                Headline.Text = "Update completed.";
                Detail.Text = "Starting POS...";
                Bar.Value = 100;
                break;
        }
    }

    private void ShowFailure()
    {
        Headline.Text = "Update failed.";
        Detail.Text = "Restoring previous version...\nStarting POS...";
    }

    private void StartPos()
    {
        // Start errors are only logged so the caller can still close the window.
        try
        {
            PosProcess.Start(_args.InstallDirectory);
        }
        catch (Exception ex)
        {
            UpdateLog.Error(_args.WorkDirectory, "POS start failed", ex);
        }
    }
}
