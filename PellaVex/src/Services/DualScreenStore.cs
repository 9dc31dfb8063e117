namespace PellaVex.Services;

/// <summary>
/// The cashier's switch that keeps the customer display off a second monitor. The file holds
/// "true" or "false" rather than being deleted, so a backup carries the choice over (a restore
/// skips empty values).
/// </summary>
public static class DualScreenStore
{
    public const string FileName = "disable-dual-screen.txt";

    public static bool IsDisabled()
    {
        try
        {
            var path = AppPaths.GetFile(FileName);
            return File.Exists(path) && File.ReadAllText(path).Trim() == "true";
        }
        catch
        {
            return false;
        }
    }

    public static void Toggle()
    {
        AppPaths.EnsureDirectory();
        File.WriteAllText(AppPaths.GetFile(FileName), IsDisabled() ? "false" : "true");
    }
}
