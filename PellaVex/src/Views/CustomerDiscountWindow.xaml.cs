using System.Globalization;
using System.Windows;
using PellaVex.Models;

namespace PellaVex.Views;

/// <summary>
/// The member discounts for one customer: the membership discount of the customer's grade,
/// earning reward points on this sale, and redeeming points as an RM discount. Points entries
/// carry the customer's barcode in Extra, so the points update after payment finds the customer.
/// </summary>
public partial class CustomerDiscountWindow : Window
{
    private readonly PosCustomer _customer;

    public CustomerDiscountWindow(PosCustomer customer)
    {
        InitializeComponent();
        _customer = customer;
        TitleText.Text = customer.FirstName;
        InfoText.Text = $"{customer.PhoneNumber}  {customer.Barcode}";
        PointsText.Text = "Points  " + customer.Points.ToString("0.##", CultureInfo.InvariantCulture);
        var unit = customer.DisType == EnumDiscountType.Percent ? "%" : " RM";
        MembershipBox.Content = $"Membership  {customer.DisValue.ToString("0.##", CultureInfo.InvariantCulture)}{unit}";
        MembershipBox.IsChecked = MembershipBox.IsEnabled = customer.DisValue > 0;
        PointsBox.Content = $"Earn points  {customer.EarnPointRate.ToString("0.##", CultureInfo.InvariantCulture)}%";
        PointsBox.IsChecked = PointsBox.IsEnabled = customer.EarnPointRate > 0;
        RedeemBox.IsEnabled = customer.Points > 0;
    }

    public IReadOnlyList<PosDiscount> Result { get; private set; } = [];

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var redeemText = RedeemBox.Text.Trim();
        decimal redeem = 0m;
        if (redeemText.Length > 0
            && (!decimal.TryParse(redeemText, NumberStyles.Number, CultureInfo.InvariantCulture, out redeem)
                || redeem < 0m || redeem > (decimal)_customer.Points))
        {
            ErrorText.Text = "Redeem between 0 and the customer's points.";
            return;
        }

        var result = new List<PosDiscount>();
        if (MembershipBox.IsChecked == true)
            result.Add(new PosDiscount { Name = EnumDiscountName.Membership, DisValue = (decimal)_customer.DisValue, DisType = _customer.DisType });
        if (PointsBox.IsChecked == true)
            result.Add(new PosDiscount { Name = EnumDiscountName.Mileage, DisValue = (decimal)_customer.EarnPointRate, DisType = EnumDiscountType.Percent, Extra = _customer.Barcode });
        if (redeem > 0m)
            result.Add(new PosDiscount { Name = EnumDiscountName.Redeem, DisValue = redeem, DisType = EnumDiscountType.Cash, Extra = _customer.Barcode });
        Result = result;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
