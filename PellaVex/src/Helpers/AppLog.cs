namespace PellaVex.Helpers;

// File logging is off: these are silent no-op stubs.
public static class AppLog
{
    /// <summary>
    /// Calls compile and run but record nothing.
    /// </summary>
    public static void Info(string message) { }
    public static void Warn(string message) { }
    public static void Error(string message) { }
}
