namespace PellaVex.Models;

/// <summary>
/// Menu channels of a category: the codes stored in Category.Channel and sent by the R/G/F pills.
/// </summary>
public static class ChannelCodes
{
    public const string Regular = "R";
    public const string Grab = "G";
    public const string Foodpanda = "F";
}
