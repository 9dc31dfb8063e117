namespace PellaVex.Models;

/// <summary>POS screen layout modes</summary>
public static class EnumPosScreenLayout
{
    /// <summary>
    /// The numbers are the stored setting values, so changing them reinterprets saved layouts.
    /// </summary>
    public const int Classic = 0;
    public const int FullScreen = 1;
}
