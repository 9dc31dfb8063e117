using System.Globalization;

namespace PellaVex.ViewModels;

/// <summary>One non-cash payment type's POS total versus the cashier's counted amount.</summary>
public sealed class NonCashCountRow : PellaVex.Helpers.ViewModelBase
{
    public NonCashCountRow(string name, int salesCount, string tone)
    {
        Name = name;
        SalesCount = salesCount;
        Tone = tone;
    }

    public string Name { get; }
    public int SalesCount { get; }
    public string Tone { get; }

    private int? _entered;

    /// <summary>
    /// Counted amount, or <c>null</c> while the field is untouched.
    /// </summary>
    public int? Entered
    {
        get => _entered;
        set
        {
            // Every derived property reads Entered, so each must be raised here for the view to
            // update.
            if (SetProperty(ref _entered, value, nameof(Entered)))
            {
                RaisePropertyChanged(nameof(EnteredText));
                RaisePropertyChanged(nameof(HasEntered));
                RaisePropertyChanged(nameof(CountLabel));
                RaisePropertyChanged(nameof(Matches));
            }
        }
    }

    public string EnteredText => Entered?.ToString(CultureInfo.InvariantCulture) ?? "";

    public bool HasEntered => Entered is not null;

    /// <summary>
    /// Shows a dash until a count is entered, so an untouched field is not mistaken for a count of
    /// 0.
    /// </summary>
    public string CountLabel => !HasEntered ? "—" : EnteredText;

    /// <summary>The POS total for the type, e.g. "POS 5".</summary>
    public string SalesText => "POS " + SalesCount.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An untouched field counts as 0, so a type with zero POS sales matches before anything is
    /// entered.
    /// </summary>
    public bool Matches => (Entered ?? 0) == SalesCount;
}
