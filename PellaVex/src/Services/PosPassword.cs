using System.Globalization;

namespace PellaVex.Services;

public static class PosPassword
{
    public static string DailyFallback(DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        return $"{at.ToString("MMdd", CultureInfo.InvariantCulture)}00";
    }

    public static bool Matches(string? password, string? pospw, DateTime? now = null) =>
        string.IsNullOrWhiteSpace(pospw)
            ? DailyFallback(now) == password
            : pospw == password;
}
