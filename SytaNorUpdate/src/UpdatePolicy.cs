using System.Globalization;

namespace SytaNorUpdate;

public static class UpdatePolicy
{
    public static readonly TimeSpan AutoRetryAfter = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Updates only when the offered version is strictly newer. An automatic check skips a version
    /// that failed under three minutes ago; a manual check always retries.
    /// </summary>
    public static bool ShouldAttempt(string localVersion, string remoteVersion, UpdateState state, bool manual)
    {
        if (VersionCompare.Compare(remoteVersion, localVersion) <= 0)
        {
            return false;
        }

        if (!manual
            && !string.IsNullOrWhiteSpace(state.LastFailedVersion)
            && VersionCompare.Compare(state.LastFailedVersion, remoteVersion) == 0
            && IsRecentFailure(state, DateTime.UtcNow))
        {
            return false;
        }

        return true;
    }

    public static bool IsRecentFailure(UpdateState state, DateTime utcNow)
    {
        // An empty or unparsable timestamp counts as no recent failure, so retries are allowed.
        if (!DateTime.TryParse(state.LastAttemptUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lastAttempt))
        {
            return false;
        }

        return utcNow - lastAttempt.ToUniversalTime() < AutoRetryAfter;
    }
}
