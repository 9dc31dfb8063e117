using System.Text.Json;
using PellaVex.Helpers;

namespace PellaVex.Services;

/// <summary>
/// Keeps the one close in progress in closing-cash-balance.json, the file the device backup
/// carries as "closingCashBalance". A draft of another day reads as none.
/// </summary>
public static class ClosingCashDraftStore
{
    public const string FileName = "closing-cash-balance.json";

    public static ClosingCashDraft? Load(string day)
    {
        var path = AppPaths.GetFile(FileName);
        if (!File.Exists(path))
            return null;
        try
        {
            var draft = JsonSerializer.Deserialize<ClosingCashDraft>(File.ReadAllText(path), JsonOptions.Default);
            return draft != null && draft.Day == day ? draft : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void Save(ClosingCashDraft draft)
    {
        AppPaths.EnsureDirectory();
        File.WriteAllText(AppPaths.GetFile(FileName), JsonSerializer.Serialize(draft, JsonOptions.Default));
    }
}
