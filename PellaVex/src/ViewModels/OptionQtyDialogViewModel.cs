using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>Represents a single row in the Options tab: option name + count.</summary>
public sealed class OptionQtyRow : ViewModelBase
{
    private int _count;
    public string Name { get; init; } = "";
    /// <summary>
    /// Raises change notification so the displayed count follows edits.
    /// </summary>
    public int Count { get => _count; set => SetProperty(ref _count, value); }
}

/// <summary>Represents a single item row within a selection group.</summary>
public sealed class SelectionRow : ViewModelBase
{
    private int _count;
    public int ItemId { get; init; }
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public int Count { get => _count; set => SetProperty(ref _count, value); }
    /// <summary>
    /// Integer flag with a default of 1, not a bool.
    /// </summary>
    public int Editable { get; init; } = 1;
}

/// <summary>
/// A named selection group; Limit is a per-group number kept alongside the name.
/// </summary>
public sealed class SelectionGroupVm
{
    public string Name { get; init; } = "";

    public int Limit { get; init; }
}

/// <summary>One flavor row with a checkbox.</summary>
public sealed class FlavorRow : PellaVex.Helpers.ViewModelBase
{
    private bool _isChecked;
    private bool _canToggle;

    public string Name { get; init; } = "";
    public int Stock { get; init; }
    /// <summary>
    /// Only a Stock of exactly 1 counts as selectable; any other value, 0 or 2 alike, does not.
    /// </summary>
    public bool CanSelect => Stock == 1;

    /// <summary>
    /// Separate from CanSelect and settable, so the toggle state can be changed without changing
    /// Stock.
    /// </summary>
    public bool CanToggle { get => _canToggle; set => SetProperty(ref _canToggle, value); }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
