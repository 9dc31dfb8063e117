namespace PellaVex.Models;

/// <summary>Ticket statuses besides the order ones of <see cref="EnumTableStatus"/>.</summary>
public static class PosTicketStatus
{
    public const int Selected = 0;
    /// <summary>Moved to the outstanding tab.</summary>
    public const int Delivered = 3;
}
