namespace SytaNorUpdate;

/// <summary>
/// Turns the engine's raw error texts (UpdateResult.Error) into messages a shop can read, in
/// Traditional Chinese.
/// </summary>
public static class UpdateOutcome
{
    public static string ZhMessage(string error)
    {
        var e = (error ?? "").ToLowerInvariant();
        if (e.Contains("mismatch") || e.Contains("sha256"))
            return "更新檔案檢查失敗，已保留原版本。";
        if (e.Contains("download"))
            return "更新檔案下載失敗，請檢查網路後再試。";
        if (e.Contains("backup"))
            return "更新前備份失敗，未更動任何檔案。";
        if (e.Contains("replace") || e.Contains("rollback"))
            return "更新檔案替換失敗，已還原原版本。";
        if (e.Contains("did not exit"))
            return "POS 仍在執行，請關閉 POS 後再試。";
        if (e.Contains("manifest"))
            return "更新清單有誤，請稍後再試。";
        if (e.Contains("path") || e.Contains("protected"))
            return "更新檔案路徑不合法，已取消更新。";
        return "更新失敗，請稍後再試。";
    }
}
