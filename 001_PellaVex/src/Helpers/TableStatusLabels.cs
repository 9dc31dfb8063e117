namespace PellaVex.Helpers;

/// <summary>
/// What a table's status number means (0 free, 1 ordered, 2 cooking, 3 reserved), kept in one
/// place so the floor cards and the table info dialog read it alike.
/// </summary>
public static class TableStatusLabels
{
    public static bool IsCooking(int status) => status == 2;

    public static bool IsReserved(int status) => status == 3;

    public static string For(int status) => status switch
    {
        0 => "Available",
        1 => "Occupied",
        2 => "Cooking",
        3 => "Reserved",
        _ => status.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
