/*
 * NUnit tests that pin the update rules AppUpdateService relies on. They cover version extraction
 * and ordering, and the policy that blocks automatic retries of a version that already failed
 * while still allowing manual checks. One test round-trips a failure record through a temporary
 * state file.
 */
using System;
using System.IO;
using PellaVex.Services;
using SytaNorUpdate;
using NUnit.Framework;

namespace PellaVex.Tests;

[TestFixture]
public sealed class AppUpdateServiceTests
{
    [Test]
    public void CheckForUpdateAsync_ExtractSemverFromInformational()
    {
        Assert.That(AppVersion.ExtractSemver("0.5.3"), Is.EqualTo("0.5.3"));
    }

    [Test]
    public void VersionCompare_ServerNewerThanLocal()
    {
        Assert.That(VersionCompare.Compare("0.4.5", "0.5.3"), Is.LessThan(0));
    }

    [Test]
    public void UpdatePolicy_AutoBlocked_WhenSameVersionAlreadyFailed()
    {
        var state = new UpdateState { LastFailedVersion = "0.5.5", LastAttemptTime = DateTimeOffset.UtcNow };

        Assert.That(UpdatePolicy.ShouldAttempt("0.5.2", "0.5.5", state, manual: false), Is.False);
    }

    [Test]
    public void UpdatePolicy_ManualAllowed_SameVersionAfterFailure()
    {
        var state = new UpdateState { LastFailedVersion = "0.5.5", LastAttemptTime = DateTimeOffset.UtcNow };

        Assert.That(UpdatePolicy.ShouldAttempt("0.5.2", "0.5.5", state, manual: true), Is.True);
    }

    [Test]
    public void MarkFailed_Then_AutomaticPolicy_Blocked_Until_ServerVersionMoves()
    {
        // A unique temporary folder per run means the state file starts absent, and the finally
        // block deletes it even when an assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "SytaNorUpdTest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var file = Path.Combine(root, "update-state.json");
            UpdateStateStore.MarkFailed(file, "0.5.5");
            var loaded = UpdateStateStore.Load(file);

            Assert.That(UpdatePolicy.ShouldAttempt("0.5.2", "0.5.5", loaded, manual: false), Is.False);
            // The same failure record lets 0.5.6 through, showing that the block applies only to
            // the version that failed.
            Assert.That(UpdatePolicy.ShouldAttempt("0.5.2", "0.5.6", loaded, manual: false), Is.True);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Test]
    public void ReadManifest_VersionLine_BeatsRestBooleanSemantics()
    {
        // The JSON text "0.5.5" parses to a String element, which exercises ReadRemote's string
        // branch.
        var json = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>("\"0.5.5\"");

        Assert.That(AppVersion.ReadRemote(json), Is.EqualTo("0.5.5"));
    }
}
