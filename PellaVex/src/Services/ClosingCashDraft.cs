namespace PellaVex.Services;

/// <summary>
/// The counts of a close in progress, so a cashier who leaves the close screen comes back to
/// them: the drawer by denomination, the expense and the non-cash counts by payment name.
/// </summary>
public sealed class ClosingCashDraft
{
    public string Day { get; set; } = "";
    public int Count5Cent { get; set; }
    public int Count10Cent { get; set; }
    public int Count20Cent { get; set; }
    public int Count50Cent { get; set; }
    public int Count1Rm { get; set; }
    public int Count5Rm { get; set; }
    public int Count10Rm { get; set; }
    public int Count20Rm { get; set; }
    public int Count50Rm { get; set; }
    public int Count100Rm { get; set; }
    public decimal Expense { get; set; }
    public Dictionary<string, int> ECashes { get; set; } = new();
}
