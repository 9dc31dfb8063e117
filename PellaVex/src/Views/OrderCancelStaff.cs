namespace PellaVex.Views;

/// <summary>
/// One staff member offered by the order-cancel staff picker.
/// </summary>
public sealed class OrderCancelStaff
{
    /// <summary>
    /// PersonId identifies the staff member; Name is only what the picker displays and defaults to
    /// empty, never null.
    /// </summary>
    public int PersonId { get; init; }
    public string Name { get; init; } = "";
}
