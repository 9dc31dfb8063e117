namespace PellaVex.Models;

/// <summary>
/// 菜单资源 – Menu Resource (PellaVex)
/// Holds the full menu and categories used to hydrate the POS UI.
/// </summary>
public sealed class MenuResource
{
    /// <summary>
    /// Empty arrays by default so callers can enumerate without null checks when a section is
    /// missing.
    /// </summary>
    public IReadOnlyList<Category> Categories { get; init; } = Array.Empty<Category>();
    public IReadOnlyList<MenuItem> Items { get; init; } = Array.Empty<MenuItem>();

    /// <summary>
    /// Latest sale sequence from <c>get_menus</c>.
    /// <c>0</c> = field missing.
    /// </summary>
    public int LastSequenceSale { get; init; }
}
