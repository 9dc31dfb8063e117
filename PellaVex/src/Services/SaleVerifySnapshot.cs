namespace PellaVex.Services;

/// <summary>
/// The outcome of comparing the listed local sales with the server's: a count per state, and
/// only the rows that need a look, so an empty <see cref="Rows"/> means every sale matched.
/// </summary>
public sealed class SaleVerifySnapshot
{
    public int Ok { get; init; }
    public int LocalOnly { get; init; }
    public int Mismatch { get; init; }
    public int RemoteOnly { get; init; }
    public IReadOnlyList<SaleVerifyRow> Rows { get; init; } = [];
}
