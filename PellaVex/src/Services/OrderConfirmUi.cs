namespace PellaVex.Services;

/// <summary>Pure helpers for customer-order confirm UI (xunit-testable).</summary>
public static class OrderConfirmUi
{
    /// <param name="existing">Server order — UPDATE is the primary action.</param>
    /// <param name="lang">Active UI language (en, zh, ms). When null or "en", English labels are used.</param>
    public static string ReceiptButtonText(bool existing, int itemCount, string? lang = null)
    {
        // Localised label; falls back to the English literal.
        var baseLabel = Label(lang, existing ? "COMMON.update" : "COMMON.order", existing ? "UPDATE" : "ORDER");
        return $"{baseLabel} ({itemCount})";
    }

    public static string MenuButtonText(bool existing, int itemCount, int newCount, string? lang = null)
    {
        // For an existing order the count shows only the newly added items.
        if (existing)
            return $"{Label(lang, "COMMON.update-order", "UPDATE ORDER")} ({newCount})";
        return $"{Label(lang, "COMMON.order", "ORDER")} ({itemCount})";
    }

    private static string Label(string? lang, string key, string english)
    {
        if (string.IsNullOrEmpty(lang) || lang == "en")
            return english;
        var localized = Helpers.UiText.T(lang, key);
        // When the lookup returns the key itself the translation is treated as missing.
        return localized != key ? localized : english;
    }

    public static bool ShowMenuPanel(bool isAddMenuSegment, bool panelOpen)
        => isAddMenuSegment && panelOpen;

    /// <summary>Only line 0 is styled as unconfirmed.</summary>
    public static bool IsUnconfirmedLine(int line) => line == 0;

    /// <summary>Server Id in header; no Id shown for zero or negative ids.</summary>
    public static string HeaderOrderId(int orderId)
        => orderId <= 0 ? "" : $"#{orderId}";
}
