/*
 * Appends a takeaway suffix to a name unless it already ends in either recognised marker; null is
 * treated as empty.
 */
namespace PellaVex.Services;

public static class TakeawayMark
{
    public const string Suffix = " (Takeaway)";

    public static bool IsMarked(string? name)
    {
        return !string.IsNullOrEmpty(name)
            && (name.EndsWith("(Takeaway)", StringComparison.Ordinal) || name.EndsWith("(TA)", StringComparison.Ordinal));
    }

    public static string Apply(string? name)
    {
        string n = name ?? "";
        return IsMarked(n) ? n : n + Suffix;
    }
}
