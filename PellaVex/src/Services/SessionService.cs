/*
 * Keeps the signed-in branch in memory and mirrors it to a JSON file in the user's local
 * application data folder. Save writes both, Load restores CurrentBranch from that file, and Clear
 * empties both. HandleExpiredToken clears before raising SessionExpired, so handlers already see a
 * signed-out session.
 */
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

public sealed class SessionService
{
    private const string FileName = "session.json";

    public Branch? CurrentBranch { get; private set; }
    public string AccessToken => CurrentBranch?.AccessToken ?? "";
    /// <summary>
    /// A loaded branch whose Sn is zero or negative still counts as signed out.
    /// </summary>
    public bool IsAuthenticated => CurrentBranch is not null && CurrentBranch.Sn > 0;

    public void Save(Branch branch)
    {
        CurrentBranch = branch;
        var path = GetFilePath();
        // CreateDirectory does nothing when the folder exists, so every save can call it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var file = new SessionFile
        {
            AccessToken = branch.AccessToken,
            User = branch
        };
        var json = System.Text.Json.JsonSerializer.Serialize(file, JsonOptions.Default);
        File.WriteAllText(path, json);
        AppLog.Info($"Session saved. Branch SN={branch.Sn}");
    }

    public void Load()
    {
        var path = GetFilePath();
        // A missing file and an unreadable file both end with no branch rather than an exception.
        if (!File.Exists(path)) { CurrentBranch = null; return; }
        try
        {
            var file = System.Text.Json.JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(path), JsonOptions.Default);
            // Only User is read back; AccessToken is then taken from that branch, not from the
            // file's own token field.
            CurrentBranch = file?.User;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Session load failed: {ex.Message}");
            CurrentBranch = null;
        }
    }

    public void Clear()
    {
        CurrentBranch = null;
        var path = GetFilePath();
        if (File.Exists(path)) File.Delete(path);
        AppLog.Info("Session cleared");
    }

    public event Action? SessionExpired;

    public void HandleExpiredToken()
    {
        AppLog.Warn("Expired Token");
        Clear();
        SessionExpired?.Invoke();
    }

    private static string GetFilePath() =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PellaVex"), FileName);

    private sealed class SessionFile
    {
        public string AccessToken { get; set; } = "";
        public Branch? User { get; set; }
    }
}
