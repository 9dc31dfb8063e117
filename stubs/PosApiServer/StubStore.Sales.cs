namespace PosApiServer;

public sealed partial class StubStore
{
    /// <summary>The highest sale sequence the server holds; the app seeds its own from it.</summary>
    public int LastSequenceSale() => 0;
}
