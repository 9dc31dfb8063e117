using System.Text;
using System.Text.Json;
using NUnit.Framework;
using SytaNorUpdate;

namespace PellaVex.Tests;

/// <summary>
/// The updater job: manifest and files served on loopback, read by HttpPayloadSource, applied by
/// UpdateEngine as 002's MainWindow runs it.
/// </summary>
[TestFixture]
public sealed class UpdaterTests
{
    private string _root = "";
    private string _install = "";
    private string _work = "";
    private LoopbackFileServer _server = null!;

    [SetUp]
    public void SetUp()
    {
        _root = Path.Combine(Path.GetTempPath(), "UpdaterTests_" + Guid.NewGuid().ToString("N"));
        _install = Path.Combine(_root, "install");
        _work = Path.Combine(_root, "work");
        Directory.CreateDirectory(_install);
        _server = new LoopbackFileServer();
    }

    [TearDown]
    public void TearDown()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    private string ManifestUrl => _server.BaseUrl + "win/manifest.json";

    /// <summary>Serves the files under win/files/ and a manifest listing them; a hash given in
    /// <paramref name="hashes"/> replaces the real one.</summary>
    private void Publish(string version, Dictionary<string, string> files, Dictionary<string, string>? hashes = null)
    {
        var entries = new List<object>();
        foreach (var (path, text) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _server.Set("/win/files/" + path, bytes);
            var sha = hashes != null && hashes.TryGetValue(path, out var h) ? h : Hashing.Bytes(bytes);
            entries.Add(new { path, size = bytes.Length, sha256 = sha });
        }
        _server.Set("/win/manifest.json", JsonSerializer.SerializeToUtf8Bytes(new { version, files = entries }));
    }

    private void Install(string path, string text)
    {
        var full = Path.Combine(_install, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    private string Installed(string path) => File.ReadAllText(Path.Combine(_install, path));

    private async Task<UpdateResult> RunAsync(UpdateEngine engine, List<string>? launched = null)
    {
        using var source = new HttpPayloadSource(ManifestUrl);
        var manifest = await source.GetManifestAsync(default);
        return await engine.RunAsync(new UpdateRequest
        {
            InstallDirectory = _install,
            WorkDirectory = _work,
            ManifestUrl = ManifestUrl,
            LocalVersion = "1.0.0",
            Manifest = manifest,
            Source = source,
            IsPosRunning = () => false,
            LaunchPos = dir => { launched?.Add(dir); return true; },
        });
    }

    private UpdateState State() => UpdateStateStore.Load(UpdaterPaths.StateFile(_work));

    [Test]
    public async Task ChangedFilesAreInstalledAndUnchangedOnesLeftAlone()
    {
        Install("PellaVex.dll", "old app");
        Install("Assets/i18n/en.json", "same");
        var unchangedTime = File.GetLastWriteTimeUtc(Path.Combine(_install, "Assets/i18n/en.json")).AddHours(-1);
        File.SetLastWriteTimeUtc(Path.Combine(_install, "Assets/i18n/en.json"), unchangedTime);
        Publish("1.1.0", new() { ["PellaVex.dll"] = "new app", ["Assets/i18n/en.json"] = "same", ["New.dll"] = "added" });
        var launched = new List<string>();

        var result = await RunAsync(new UpdateEngine(), launched);

        Assert.That(result.Success, Is.True, result.Error);
        Assert.That(result.Downloaded, Is.EquivalentTo(new[] { "PellaVex.dll", "New.dll" }));
        Assert.That(Installed("PellaVex.dll"), Is.EqualTo("new app"));
        Assert.That(Installed("New.dll"), Is.EqualTo("added"));
        Assert.That(File.GetLastWriteTimeUtc(Path.Combine(_install, "Assets/i18n/en.json")), Is.EqualTo(unchangedTime));
        Assert.That(launched, Is.EqualTo(new[] { _install }));
        Assert.That(State().LastFailedVersion, Is.Empty);
        Assert.That(State().LastAttemptTime, Is.Not.Null);
    }

    [Test]
    public async Task HashMismatchLeavesTheInstallFolderUntouched()
    {
        Install("PellaVex.dll", "old app");
        Publish("1.1.0", new() { ["PellaVex.dll"] = "tampered" }, new() { ["PellaVex.dll"] = new string('a', 64) });

        var result = await RunAsync(new UpdateEngine());

        Assert.That(result.Success, Is.False);
        Assert.That(result.Error, Is.EqualTo("hash mismatch"));
        Assert.That(UpdateOutcome.ZhMessage(result.Error), Does.Contain("檢查失敗"));
        Assert.That(Installed("PellaVex.dll"), Is.EqualTo("old app"));
        Assert.That(State().LastFailedVersion, Is.EqualTo("1.1.0"));
        Assert.That(UpdatePolicy.ShouldAttempt("1.0.0", "1.1.0", State(), manual: false), Is.False);
    }

    /// <summary>Fails the install of the second planned file, after the first was replaced.</summary>
    private sealed class FailingSecondInstall : UpdateEngine
    {
        private int _count;
        protected override void InstallFile(string source, string destination)
        {
            if (++_count == 2)
                throw new IOException("disk full");
            base.InstallFile(source, destination);
        }
    }

    [Test]
    public async Task FailedInstallRollsBack()
    {
        Install("A.dll", "old a");
        Publish("1.1.0", new() { ["A.dll"] = "new a", ["B.dll"] = "new b" });

        var result = await RunAsync(new FailingSecondInstall());

        Assert.That(result.Success, Is.False);
        Assert.That(result.RolledBack, Is.True);
        Assert.That(Installed("A.dll"), Is.EqualTo("old a"));
        Assert.That(File.Exists(Path.Combine(_install, "B.dll")), Is.False);
        Assert.That(State().LastFailedVersion, Is.EqualTo("1.1.0"));
    }

    [Test]
    public void LauncherRefusesQuotedArguments()
    {
        Install("Updater.exe", "exe");

        var psi = UpdaterLauncher.Prepare(_install, _work, ManifestUrl + "\" --install \"C:\\x", "1.1.0", out var error);

        Assert.That(psi, Is.Null);
        Assert.That(error, Does.Contain("quote"));
        Assert.That(UpdaterLauncher.Prepare(_install, _work, ManifestUrl, "1.1.0", out _)?.FileName,
            Is.EqualTo(Path.Combine(UpdaterPaths.TempDir(_work), "Updater.run.exe")));
    }

    [Test]
    public async Task PathsThatLeaveTheInstallFolderAreRefused()
    {
        Assert.Multiple(() =>
        {
            foreach (var path in new[] { "../outside.dll", "sub/../../outside.dll", "/etc/passwd", "C:x.dll", "data/x.dll", "session.json", "shop.db", "data./x.dll", "session.json " })
                Assert.That(PathGuard.TryResolve(_install, path, out _, out _), Is.False, path);
            Assert.That(PathGuard.TryResolve(_install, "sub/ok.dll", out var full, out _), Is.True);
            Assert.That(full, Is.EqualTo(Path.Combine(Path.GetFullPath(_install), "sub", "ok.dll")));
        });

        // One refused path stops the whole update before anything is written.
        Install("A.dll", "old a");
        Publish("1.1.0", new() { ["A.dll"] = "new a", ["../evil.dll"] = "x" });
        var result = await RunAsync(new UpdateEngine());
        Assert.That(result.Success, Is.False);
        Assert.That(Installed("A.dll"), Is.EqualTo("old a"));
        Assert.That(File.Exists(Path.Combine(_root, "evil.dll")), Is.False);
    }
}
