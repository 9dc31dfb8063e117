/*
 * Gathers payment method names as string constants, so code compares and stores the exact text,
 * spaces and casing included, such as "Credit Card" for Card and "SHub" for StoreHub. EPayMethods
 * groups a subset of these names; Cash, Card, CashCard, Debit, StoreHub and the delivery platforms
 * are not in it.
 */
namespace PellaVex.Models;

public static class EnumPaymentMethod
{
    public const string Cash = "Cash";
    public const string Card = "Credit Card";
    public const string CashCard = "CashCard";
    public const string Debit = "Debit";
    public const string TouchNGo = "TouchNGo";
    public const string GrabPay = "GrabPay";
    public const string Boost = "Boost";
    public const string MCash = "MCash";
    public const string AliPay = "AliPay";
    public const string WeChat = "WeChat";
    public const string BankIn = "BankIn";
    public const string ShopeePay = "Shopee Pay";
    public const string StoreHub = "SHub";
    public const string FoodPanda = "Food Panda";
    public const string GrabDelivery = "Grab Delivery";
    public const string ShopeeFood = "Shopee Food";
    public const string EasyMeal = "EasyMeal";
    public const string AirasiaFood = "Airasia Food";
    public const string OdaMakan = "OdaMakan";
    public const string Presto = "Presto";
    public const string Nets = "Nets";
    public const string Prepaid = "Prepaid";
    public const string UnionPay = "UnionPay";
    public const string ShopBack = "ShopBack";
    public const string Sarawak = "Sarawak";

    /// <summary>
    /// Readonly fixes only the array reference; its elements can still be replaced at runtime.
    /// Contains 14 entries, and lookups with the default string comparer are case-sensitive.
    /// </summary>
    public static readonly string[] EPayMethods =
    [
        TouchNGo,
        GrabPay,
        Boost,
        MCash,
        AliPay,
        WeChat,
        ShopeePay,
        BankIn,
        Presto,
        Nets,
        Prepaid,
        UnionPay,
        ShopBack,
        Sarawak,
    ];
}
