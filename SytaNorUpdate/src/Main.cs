/*
 * Runs one update of an installed POS. It validates the request's manifest and hashes each listed
 * file under the install directory to find the ones that differ. It then waits for the POS process
 * to exit and downloads the changed files into a payload folder, checking each SHA-256. Next it
 * backs up the current copies, copies the payload over the install and rechecks every hash. Every
 * failure goes through Finish, which clears the payload and relaunches the POS unless it is still
 * running; a failure while replacing files first restores the backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SytaNorUpdate;

/// <summary>
/// Inputs for one RunAsync call. Paths and the manifest are fixed at construction, while the POS
/// hooks, the timeout and the progress callback can still be set afterwards.
/// </summary>
public sealed class UpdateRequest
{
    public string InstallDirectory { get; init; } = "";
    public string WorkDirectory { get; init; } = "";
    public string ManifestUrl { get; init; } = "";
    public string LocalVersion { get; init; } = "";
    public UpdateManifest Manifest { get; init; } = new();
    /// <summary>
    /// Has no fallback, unlike the two POS hooks. It is used only when at least one file differs,
    /// so an update with nothing to change never touches it.
    /// </summary>
    public IPayloadSource Source { get; init; } = null!;
    /// <summary>
    /// When left null, the engine checks for the POS process under InstallDirectory instead;
    /// LaunchPos likewise falls back to starting the executable found there.
    /// </summary>
    public Func<bool> IsPosRunning { get; set; } = null!;
    public Func<string, bool> LaunchPos { get; set; } = null!;
    /// <summary>
    /// Upper bound on waiting for the POS to close, checked once per 200 ms poll. On expiry
    /// RunAsync gives up before any file is changed.
    /// </summary>
    public TimeSpan PosExitTimeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Download percentages reach this through Progress&lt;int&gt;, which posts them to the
    /// captured synchronization context or the thread pool; stage changes call it directly.
    /// </summary>
    public Action<UpdateProgress>? Progress { get; set; }
}

public class UpdateEngine
{
    /// <summary>
    /// Returns a result for each handled failure instead of throwing. Cancellation during the POS
    /// wait escapes as an exception, while cancellation during download is caught and reported as a
    /// download failure.
    /// </summary>
    public async Task<UpdateResult> RunAsync(UpdateRequest request, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(request.WorkDirectory);
        var downloaded = new List<string>();
        var stateFile = UpdaterPaths.StateFile(request.WorkDirectory);
        // The version is recorded as failed before any work. Only the two success paths call
        // MarkSucceeded, so every early return and any escaping exception leaves this mark in
        // place.
        UpdateStateStore.MarkFailed(stateFile, request.Manifest.Version);
        UpdateLog.Info(request.WorkDirectory, "Update start local=" + request.LocalVersion +
            " server=" + request.Manifest.Version + " manifest=" + request.ManifestUrl);

        // The request carries the manifest directly, so it is checked here too. A bad manifest
        // ends the run before any file is touched, and the POS is relaunched.
        var manifestError = ManifestRules.Validate(request.Manifest);
        if (manifestError != null)
            return Finish(request, false, false, false, downloaded, manifestError, launch: true);

        // Holds only the files whose on-disk hash differs from the manifest, each paired with its
        // resolved absolute path. Only these are downloaded, backed up and replaced.
        var plan = new List<(UpdateFileEntry File, string FullPath)>();
        foreach (var file in request.Manifest.Files)
        {
            // A single rejected path aborts the whole update, even when every other entry is
            // valid.
            if (!PathGuard.TryResolve(request.InstallDirectory, file.Path, out var fullPath, out var pathError))
            {
                UpdateLog.Error(request.WorkDirectory, "Rejected " + file.Path + ": " + pathError);
                return Finish(request, false, false, false, downloaded, pathError!, launch: true);
            }
            // A missing file, or one that cannot be hashed, leaves this null. Validate guarantees
            // a non-empty manifest hash, so EqualsHex reports a difference and the file is
            // planned.
            string? localHash = null;
            if (File.Exists(fullPath))
            {
                try { localHash = Hashing.File(fullPath); }
                catch (Exception e) { UpdateLog.Error(request.WorkDirectory, "Hash failed " + file.Path, e); }
            }
            if (!Hashing.EqualsHex(localHash, file.Sha256))
            {
                plan.Add((file, fullPath));
                UpdateLog.Info(request.WorkDirectory, "Changed " + file.Path);
            }
        }

        Report(request, "wait", 0, plan.Count, 0);
        // The wait also happens when nothing needs replacing, so the relaunch below never starts a
        // second POS while the first is still up.
        var exited = await WaitForPosExitAsync(request, cancellationToken).ConfigureAwait(false);
        if (!exited)
        {
            UpdateLog.Error(request.WorkDirectory, "POS did not exit");
            // Nothing has been changed and the POS is still open, so Finish is told not to
            // relaunch it.
            return Finish(request, false, false, true, downloaded, "POS did not exit", launch: false);
        }

        // No file differs, so the update counts as succeeded and the POS restarts without any
        // download.
        if (plan.Count == 0)
        {
            UpdateLog.Info(request.WorkDirectory, "No file changes");
            UpdateStateStore.MarkSucceeded(stateFile);
            var started = Launch(request);
            return new UpdateResult { Success = true, PosStarted = started, Downloaded = downloaded };
        }

        var payload = UpdaterPaths.PayloadDir(request.WorkDirectory);
        try
        {
            // Leftovers from an earlier run are removed, so only this run's verified downloads can
            // be installed.
            if (Directory.Exists(payload))
                Directory.Delete(payload, true);
            Directory.CreateDirectory(payload);

            for (var i = 0; i < plan.Count; i++)
            {
                var file = plan[i].File;
                // The payload mirrors the manifest's relative layout, with either slash turned
                // into the platform separator. The install loop rebuilds the same path to find
                // each file.
                var dest = System.IO.Path.Combine(payload,
                    file.Path.Replace('/', System.IO.Path.DirectorySeparatorChar).Replace('\\', System.IO.Path.DirectorySeparatorChar));
                Report(request, "download", i + 1, plan.Count, 0);
                // The index is copied, so a callback that runs after the loop has moved on still
                // reports this file.
                var completed = i + 1;
                var progress = new Progress<int>(p => Report(request, "download", completed, plan.Count, p));
                await request.Source.DownloadAsync(file, dest, progress, cancellationToken).ConfigureAwait(false);
                // Recorded before the hash check, so a file that downloads but fails verification
                // still appears in the result's Downloaded list.
                downloaded.Add(file.Path);
                var hash = Hashing.File(dest);
                // Each file is verified before the next download starts. A mismatch stops the run
                // with nothing installed.
                if (!Hashing.EqualsHex(hash, file.Sha256))
                {
                    UpdateLog.Error(request.WorkDirectory, "Hash mismatch " + file.Path);
                    return Finish(request, false, false, false, downloaded, "hash mismatch", launch: true);
                }
                UpdateLog.Info(request.WorkDirectory, "Downloaded " + file.Path + " sha256=" + hash);
            }
        }
        catch (Exception e)
        {
            // Any exception from payload setup, downloading or hashing ends up here, including
            // cancellation. The install directory is still untouched at this point.
            UpdateLog.Error(request.WorkDirectory, "Download failed", e);
            return Finish(request, false, false, false, downloaded, "download failed", launch: true);
        }

        Report(request, "backup", plan.Count, plan.Count, 100);
        // Without a backup there is nothing to roll back to, so a backup failure ends the run
        // before installing.
        if (!TryBackup(request, plan, out var backupError))
            return Finish(request, false, false, false, downloaded, backupError!, launch: true);

        Report(request, "install", 0, plan.Count, 0);
        try
        {
            // Files are installed in plan order. A failure partway leaves earlier files replaced
            // and later ones untouched until rollback runs.
            for (var i = 0; i < plan.Count; i++)
            {
                var (file, destination) = plan[i];
                var source = System.IO.Path.Combine(payload,
                    file.Path.Replace('/', System.IO.Path.DirectorySeparatorChar).Replace('\\', System.IO.Path.DirectorySeparatorChar));
                InstallFile(source, destination);
                var hash = Hashing.File(destination);
                // Rereading the installed file catches a copy that did not land intact. The thrown
                // exception is routed into the rollback below.
                if (!Hashing.EqualsHex(hash, file.Sha256))
                    throw new InvalidDataException("replaced hash mismatch " + file.Path);
                UpdateLog.Info(request.WorkDirectory, "Replaced " + file.Path + " sha256=" + hash);
                Report(request, "install", i + 1, plan.Count, 100);
            }
        }
        catch (Exception e)
        {
            UpdateLog.Error(request.WorkDirectory, "Replace failed", e);
            // Rollback covers every planned file, not just those already replaced, and restores
            // each one from the backup taken above.
            var rolledBack = TryRollback(request, plan);
            return Finish(request, false, rolledBack, false, downloaded, "replace failed", launch: true);
        }

        // Success is recorded before payload cleanup and the launch. A cleanup error is swallowed
        // and a failed launch only sets PosStarted, so neither turns a completed install into a
        // failure.
        UpdateStateStore.MarkSucceeded(stateFile);
        UpdateLog.Info(request.WorkDirectory, "SUCCESS " + request.Manifest.Version);
        Report(request, "start", plan.Count, plan.Count, 100);
        DeletePayload(payload);
        var posStarted = Launch(request);
        return new UpdateResult { Success = true, PosStarted = posStarted, Downloaded = downloaded };
    }

    /// <summary>
    /// Copies one payload file over its install location. The read-only attribute is cleared first
    /// because File.Copy with overwrite fails on a read-only destination. Any exception thrown
    /// here, including from an override, triggers rollback.
    /// </summary>
    protected virtual void InstallFile(string source, string destination)
    {
        var directory = System.IO.Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        if (File.Exists(destination))
            File.SetAttributes(destination, FileAttributes.Normal);
        File.Copy(source, destination, overwrite: true);
    }

    /// <summary>
    /// Copies the current version of each planned file into a staging directory, then moves that
    /// directory into the backup location, so a copy that fails partway leaves the previous backup
    /// untouched. Planned files that do not exist yet are skipped, and TryRollback relies on that
    /// gap to know which files to delete.
    /// </summary>
    private static bool TryBackup(UpdateRequest request, System.Collections.Generic.List<(UpdateFileEntry File, string FullPath)> plan,
        out string? error)
    {
        error = "";
        var staging = UpdaterPaths.BackupStagingDir(request.WorkDirectory);
        try
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);

            foreach (var item in plan)
            {
                if (!File.Exists(item.FullPath))
                    continue;
                var relative = item.File.Path.Replace('/', System.IO.Path.DirectorySeparatorChar).Replace('\\', System.IO.Path.DirectorySeparatorChar);
                var to = System.IO.Path.Combine(staging, relative);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to)!);
                File.Copy(item.FullPath, to, overwrite: true);
            }

            var final = UpdaterPaths.BackupDir(request.WorkDirectory);
            // The old backup is deleted only after staging has completed. Directory.Move requires
            // that the target not exist.
            if (Directory.Exists(final))
                Directory.Delete(final, true);
            Directory.Move(staging, final);
            UpdateLog.Info(request.WorkDirectory, "Backup ready");
            return true;
        }
        catch (Exception e)
        {
            error = "backup failed";
            UpdateLog.Error(request.WorkDirectory, "Backup failed", e);
            return false;
        }
    }

    /// <summary>
    /// Undoes the install for every planned file. A file with a backup copy is restored from it; a
    /// file without one did not exist before the update, so it is deleted. The first error stops
    /// the loop and returns false, leaving the remaining files as they are.
    /// </summary>
    private static bool TryRollback(UpdateRequest request, List<(UpdateFileEntry File, string FullPath)> plan)
    {
        try
        {
            foreach (var item in plan)
            {
                var relative = item.File.Path.Replace('/', System.IO.Path.DirectorySeparatorChar).Replace('\\', System.IO.Path.DirectorySeparatorChar);
                var backup = System.IO.Path.Combine(UpdaterPaths.BackupDir(request.WorkDirectory), relative);
                if (File.Exists(backup))
                {
                    if (File.Exists(item.FullPath))
                        File.SetAttributes(item.FullPath, FileAttributes.Normal);
                    var dir = System.IO.Path.GetDirectoryName(item.FullPath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    File.Copy(backup, item.FullPath, overwrite: true);
                }
                else if (File.Exists(item.FullPath))
                {
                    File.SetAttributes(item.FullPath, FileAttributes.Normal);
                    File.Delete(item.FullPath);
                }
            }
            UpdateLog.Info(request.WorkDirectory, "Rollback completed");
            return true;
        }
        catch (Exception e)
        {
            UpdateLog.Error(request.WorkDirectory, "Rollback failed", e);
            return false;
        }
    }

    /// <summary>
    /// Polls the POS check every 200 ms until it reports no process. Returns true at once when
    /// nothing is running, and false once PosExitTimeout has passed; with the 60-second default
    /// that is about 300 polls. Cancellation throws from Task.Delay.
    /// </summary>
    private static async Task<bool> WaitForPosExitAsync(UpdateRequest request, CancellationToken cancellationToken)
    {
        var pred = request.IsPosRunning ?? (() => PosProcess.IsRunning(request.InstallDirectory));
        var deadline = DateTime.UtcNow + request.PosExitTimeout;
        while (pred())
        {
            if (DateTime.UtcNow >= deadline)
                return false;
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }
        UpdateLog.Info(request.WorkDirectory, "POS exited");
        return true;
    }

    /// <summary>
    /// Shared exit for every failure in RunAsync, each of which passes success as false. It logs
    /// the error and removes the payload. When asked to launch and the POS is not still running, it
    /// also reports a fail or rollback phase and relaunches the POS.
    /// </summary>
    private static UpdateResult Finish(UpdateRequest request, bool success, bool rolledBack, bool posStillRunning,
        List<string> downloaded, string error, bool launch)
    {
        var workDirectory = request.WorkDirectory;
        UpdateLog.Error(workDirectory, "FAILED " + error + " rollback=" + rolledBack);
        DeletePayload(UpdaterPaths.PayloadDir(workDirectory));
        var posStarted = false;
        if (launch && !posStillRunning)
        {
            Report(request, rolledBack ? "rollback" : "fail", 0, 0, 0);
            posStarted = Launch(request);
        }
        return new UpdateResult
        {
            Success = success,
            RolledBack = rolledBack,
            PosStillRunning = posStillRunning,
            PosStarted = posStarted,
            Downloaded = downloaded,
            Error = error,
        };
    }

    /// <summary>
    /// Starts the POS through the request hook or the default starter. A false return or an
    /// exception is logged and reported as not started; nothing is thrown.
    /// </summary>
    private static bool Launch(UpdateRequest request)
    {
        var launch = request.LaunchPos ?? (dir => PosProcess.Start(dir));
        try
        {
            var started = launch(request.InstallDirectory);
            UpdateLog.Info(request.WorkDirectory, started ? "POS start requested" : "POS start failed");
            return started;
        }
        catch (Exception e)
        {
            UpdateLog.Error(request.WorkDirectory, "POS start failed", e);
            return false;
        }
    }

    /// <summary>
    /// Percent runs from 0 to 100 during downloads and is fixed at 0 or 100 in the other phases.
    /// </summary>
    private static void Report(UpdateRequest request, string phase, int completed, int total, int percent)
    {
        request.Progress?.Invoke(new UpdateProgress
        {
            Phase = phase,
            Completed = completed,
            Total = total,
            Percent = percent,
        });
    }

    /// <summary>
    /// Removal here is best effort and any failure is ignored. A leftover payload is deleted again
    /// before the next download.
    /// </summary>
    private static void DeletePayload(string payload)
    {
        try
        {
            if (Directory.Exists(payload))
                Directory.Delete(payload, true);
        }
        catch
        {
        }
    }
}
