using System.IO;
using System.Text.Json;

namespace PellaVex.Services;

/// <summary>
/// Which e-pay and delivery methods the cashier has switched on in the e-pay window, by method
/// name. A method missing from the file counts as enabled (the window decides that).
/// </summary>
public static class EPayMethodStore
{
    private const string FileName = "epay-methods.json";

    public static IReadOnlyDictionary<string, bool> Load()
    {
        string path = AppPaths.GetFile(FileName);
        if (!File.Exists(path))
        {
            return new Dictionary<string, bool>();
        }

        try
        {
            // A corrupt file reads as no settings, so every method shows again.
            return JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(path)) ?? new Dictionary<string, bool>();
        }
        catch
        {
            return new Dictionary<string, bool>();
        }
    }

    public static void Save(IEnumerable<KeyValuePair<string, bool>> methods)
    {
        AppPaths.EnsureDirectory();
        File.WriteAllText(AppPaths.GetFile(FileName), JsonSerializer.Serialize(new Dictionary<string, bool>(methods)));
    }
}
