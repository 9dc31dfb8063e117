/*
 * Holds one selectable category chip for the Manage Menu view and gives its background and text
 * colours as hex strings, chosen from its selection state and market.
 */
using PellaVex.Helpers;

namespace PellaVex.ViewModels;

public sealed class ManageMenuCategoryChip : ViewModelBase
{
    private bool _isSelected;

    public ManageMenuCategoryChip(int id, string name, string market)
    {
        Id = id;
        Name = name;
        // A null market is stored as empty, so the chip falls back to the grey colour pair.
        Market = market ?? "";
    }

    public int Id { get; }
    public string Name { get; }
    public string Market { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The colour properties are computed, so they are re-announced only when SetProperty
            // reports that the selection changed.
            if (SetProperty(ref _isSelected, value))
            {
                RaisePropertyChanged(nameof(ChipBackground));
                RaisePropertyChanged(nameof(ChipForeground));
            }
        }
    }
    public string ChipBackground => ChipBrush(IsSelected, Market, background: true);
    public string ChipForeground => ChipBrush(IsSelected, Market, background: false);

    /// <summary>
    /// Selection outranks market: a selected chip with market "CP" gets blue on white, not the
    /// green pair.
    /// </summary>
    public static string ChipBrush(bool selected, string market, bool background)
    {
        if (selected)
            return background ? "#2F77D6" : "#FFFFFF";
        if (market == "CP")
            return background ? "#CAEBCE" : "#2E7D32";
        return background ? "#E8ECF0" : "#5E6C7A";
    }
}
