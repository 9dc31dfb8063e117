namespace PellaVex.Models;

/// <summary>
/// A ticket of one of the ticket tabs, with its order. Kind is takeout, outstanding, delivery,
/// queue or preorder, and names the table it is kept in.
/// </summary>
public sealed class PosTicket
{
    public int Id { get; set; }
    public string Kind { get; set; } = "takeout";
    public string Name { get; set; } = "";
    public int OrderId { get; set; }
    public int Status { get; set; }
    public string Phone { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string ExternalOrderId { get; set; } = "";
    public int OrderSn { get; set; }
    /// <summary>The table an outstanding ticket was moved from.</summary>
    public int SourceTableId { get; set; }
    public string SourceTableName { get; set; } = "";
    public string StoredAt { get; set; } = "";
    public string DeliveryType { get; set; } = "";
    /// <summary>Never null: a ticket with no order row carries an empty order.</summary>
    public PosOrder Order { get; set; } = new();
}
