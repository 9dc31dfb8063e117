namespace PellaVex.Helpers;

/// <summary>
/// The name a table card shows when none was set: tables are created as "Table5" and show as
/// "T5"; any other name shows as it is.
/// </summary>
public static class DisplayNameHelper
{
    public static string FromTableName(string? name)
    {
        var text = (name ?? "").Trim();
        return text.StartsWith("Table", StringComparison.Ordinal) && text.Length > 5
            ? "T" + text[5..].Trim()
            : text;
    }
}
