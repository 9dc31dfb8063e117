using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>
/// What the customer sees on the second monitor: the idle image, the bill the cashier put up
/// (with pay buttons for the customer), or the mini-mart cart as it is rung up.
/// </summary>
public sealed class CustomerDisplayViewModel : ViewModelBase
{
    private bool _isBill;
    private bool _isCart;
    private string? _idleImage;
    private string _title = "";
    private IReadOnlyList<ReceiptLineViewModel> _lines = [];
    private string _subtotalText = "";
    private string _discountText = "";
    private string _taxText = "";
    private string _serviceChargeText = "";
    private string _totalText = "";

    public CustomerDisplayViewModel(string branchName, Action<string> pay)
    {
        BranchName = branchName;
        PayCashCommand = new RelayCommand(() => pay("Cash"));
        PayCardCommand = new RelayCommand(() => pay("Card"));
        PayEPayCommand = new RelayCommand(() => pay("E-Pay"));
    }

    public string BranchName { get; }

    public bool IsBill
    {
        get => _isBill;
        private set
        {
            if (SetProperty(ref _isBill, value)) RaiseModeChanged();
        }
    }

    public bool IsCart
    {
        get => _isCart;
        private set
        {
            if (SetProperty(ref _isCart, value)) RaiseModeChanged();
        }
    }

    public bool IsIdle => !IsBill && !IsCart;
    public bool ShowsOrder => !IsIdle;

    /// <summary>Null when no image is set or the file is gone, so the view shows the branch name.</summary>
    public string? IdleImage
    {
        get => _idleImage;
        private set => SetProperty(ref _idleImage, value);
    }

    public string Title { get => _title; private set => SetProperty(ref _title, value); }
    public IReadOnlyList<ReceiptLineViewModel> Lines { get => _lines; private set => SetProperty(ref _lines, value); }
    public string SubtotalText { get => _subtotalText; private set => SetProperty(ref _subtotalText, value); }
    public string DiscountText { get => _discountText; private set => SetProperty(ref _discountText, value); }
    public string TaxText { get => _taxText; private set => SetProperty(ref _taxText, value); }
    public string ServiceChargeText { get => _serviceChargeText; private set => SetProperty(ref _serviceChargeText, value); }
    public string TotalText { get => _totalText; private set => SetProperty(ref _totalText, value); }

    public RelayCommand PayCashCommand { get; }
    public RelayCommand PayCardCommand { get; }
    public RelayCommand PayEPayCommand { get; }

    public void ShowIdle(string imagePath)
    {
        IdleImage = !string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath) ? imagePath : null;
        IsBill = false;
        IsCart = false;
    }

    public void ShowBill(PosOrder order, string displayName)
    {
        ShowOrder(order, displayName);
        IsCart = false;
        IsBill = true;
    }

    public void ShowCart(PosOrder cart)
    {
        ShowOrder(cart, BranchName);
        IsBill = false;
        IsCart = true;
    }

    private void RaiseModeChanged()
    {
        RaisePropertyChanged(nameof(IsIdle));
        RaisePropertyChanged(nameof(ShowsOrder));
    }

    private void ShowOrder(PosOrder order, string title)
    {
        Title = title;
        Lines = order.Items.Select(i => new ReceiptLineViewModel(i)).ToList();
        SubtotalText = Money.FormatRm(order.AmountSubtotal);
        DiscountText = Money.FormatRm(order.AmountDis);
        TaxText = Money.FormatRm(order.AmountTax);
        ServiceChargeText = Money.FormatRm(order.AmountServiceCharge);
        TotalText = Money.FormatRm(order.AmountDue);
    }
}
