/*
 * Contract tests for how the app uses the update library. They check numeric ordering of version
 * parts, the menu title format, snake_case manifest fields, the hash-mismatch message and the
 * default state when no state file exists.
 */
using System.IO;
using System.Text.Json;
using PellaVex.Services;
using SytaNorUpdate;
using NUnit.Framework;

namespace PellaVex.Tests;

/// <summary>App v? / VersionCompare / manifest JSON。</summary>
[TestFixture]
public sealed class UpdateContractTests
{
    [Test]
    public void VersionCompare_UsesSytanorUpdateImplementation()
    {
        Assert.Multiple(() =>
        {
            // "0.5.10" ranks above "0.5.2", so each part is compared as a number rather than as
            // text.
            Assert.That(VersionCompare.Compare("0.5.2", "0.5.10"), Is.LessThan(0));
            Assert.That(VersionCompare.Compare("1.9.9", "2.0.0"), Is.LessThan(0));
        });
    }

    [Test]
    public void AppVersion_Title_IsMineTixPosV8WithoutCashierSuffix()
    {
        StringAssert.EndsWith("MineTix POSv8 ( v" + AppVersion.Current + " )", AppVersion.MenuTitle);
    }

    [Test]
    public void Manifest_JsonProperties_MapSnakeCaseNames()
    {
        const string json = """
        {"version":"0.5.5","published_at":"2026-05-17T12:34:56+08:00","mandatory_after":null}
        """;
        // The library's own JSON options are used, so the snake_case keys map onto the manifest's
        // properties, and a null mandatory_after stays null.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, UpdateLog.JsonOptions);
        Assert.That(manifest, Is.Not.Null);
        Assert.That(manifest!.Version, Is.EqualTo("0.5.5"));
        Assert.That(manifest.MandatoryAfter, Is.Null);
    }

    [Test]
    public void FriendlyMessage_HashMismatch_IsReadableChinese()
    {
        Assert.That(UpdateOutcome.ZhMessage("SHA256 mismatch"), Does.Contain("檢查失敗"));
    }

    [Test]
    public void UpdateState_EmptyFile_MeansNoFailureRecord()
    {
        // This uses a fresh temp folder, not the real default updater root.
        var stateFile = UpdaterPaths.StateFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

        // Loading from a folder with no state file gives an empty LastFailedVersion rather than an
        // exception, which the policy reads as no recorded failure.
        Assert.That(UpdateStateStore.Load(stateFile).LastFailedVersion, Is.Empty);
    }
}
