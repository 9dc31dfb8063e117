namespace PellaVex.Models;

/// <summary>
/// A takeout ticket (tb_takeouts) with its order. Status: 0 new, 1 ordered, 4 paid, 5 completed
/// (hidden from the list).
/// </summary>
public sealed class PosTakeout
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int OrderId { get; set; }
    public int Status { get; set; }
    public string Phone { get; set; } = "";
    public string ExternalOrderId { get; set; } = "";
    public int OrderSn { get; set; }
    /// <summary>Never null: a takeout with no order row carries an empty order.</summary>
    public PosOrder Order { get; set; } = new();
}
