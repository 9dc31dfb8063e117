using PellaVex.Models;

namespace PellaVex.Helpers;

/// <summary>
/// What a table's status number means (0 free, 1 ordered, 2 cooking, 3 reserved), kept in one
/// place so the floor cards and the table info dialog read it alike.
/// </summary>
public static class TableStatusLabels
{
    public static bool IsCooking(int status) => status == EnumTableStatus.Cooked;

    public static bool IsReserved(int status) => status == EnumTableStatus.Booking;

    public static string For(int status) => status switch
    {
        EnumTableStatus.None => "Available",
        EnumTableStatus.Ordered => "Occupied",
        EnumTableStatus.Cooked => "Cooking",
        EnumTableStatus.Booking => "Reserved",
        _ => status.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
