/*
 * String keys that name the sounds for online orders, reservations, deliveries, print errors and
 * ringing.
 */
namespace PellaVex.Services;

public static class PosSound
{
    public const string OnlineOrder = "online_order";
    public const string Reservation = "reservation";
    public const string Delivery = "delivery";
    public const string PrintError = "print_error";
    public const string Ring = "ring";
}
