using PellaVex.Models;

namespace PellaVex.Helpers;

/// <summary>Customer lookup rules, kept pure so they are testable.</summary>
public static class MemberSearch
{
    public const int BarcodeLen = 13;

    /// <summary>
    /// Searches the loaded members only — the search must work offline, so a
    /// server call has to stay out of this path.
    /// </summary>
    public static IReadOnlyList<PosCustomer> Filter(IEnumerable<PosCustomer> customers, string keyword)
    {
        string trimmed = (keyword ?? "").Trim();
        // A blank keyword returns no members rather than all of them.
        if (trimmed.Length == 0)
        {
            return Array.Empty<PosCustomer>();
        }

        // Both sides are lowercased invariantly and compared ordinally, so the match does not
        // depend on the machine culture.
        string lower = trimmed.ToLowerInvariant();
        return customers.Where(c =>
                (c.FirstName ?? "").ToLowerInvariant().Contains(lower, StringComparison.Ordinal)
                || (c.PhoneNumber ?? "").ToLowerInvariant().Contains(lower, StringComparison.Ordinal)
                || (c.Barcode ?? "").ToLowerInvariant().Contains(lower, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// A full 13-character barcode that matches exactly one member is selected
    /// without a click; any other count leaves the pick to the operator.
    /// </summary>
    public static PosCustomer? AutoSelect(IReadOnlyList<PosCustomer> matches, string keyword)
    {
        string trimmed = (keyword ?? "").Trim();
        // The count is taken on the matches the caller passes in; two members sharing a barcode
        // are never auto-picked.
        return trimmed.Length == BarcodeLen && matches.Count == 1 ? matches[0] : null;
    }
}
