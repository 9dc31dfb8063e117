using NUnit.Framework;

namespace PellaVex.Tests;

/// <summary>
/// Points %LocalAppData% (XDG_DATA_HOME on Linux) at a temp folder of this run, so no test
/// touches a real PellaVex or updater folder.
/// </summary>
[SetUpFixture]
public sealed class TestEnvironment
{
    public static string DataHome { get; private set; } = "";

    [OneTimeSetUp]
    public void PointLocalAppDataAtTemp()
    {
        DataHome = Path.Combine(Path.GetTempPath(), "PellaVexTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    [OneTimeTearDown]
    public void RemoveTemp()
    {
        StandIn.Stop();
        try { Directory.Delete(DataHome, true); } catch { }
    }
}
