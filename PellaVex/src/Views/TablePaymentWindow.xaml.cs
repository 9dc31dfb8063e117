/*
 * Modal menu that lets the user choose how a table's bill is settled; callers go through Ask,
 * which builds the window, shows it with DialogChrome and returns the chosen action only when the
 * dialog ends true with a non-blank Action. Each action button funnels into Choose, which stores
 * Action and Method, sets DialogResult and closes. The Delivery button swaps the action panel for
 * a list of delivery brands, where one brand at a time can be selected and Pay is enabled only
 * while a brand is selected. Closing or pressing Enter inside that list first steps back to the
 * actions and clears the selection, rather than closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PellaVex.Helpers;
using PellaVex.Services;

namespace PellaVex.Views;

/// <summary>Table menu. Prepaid and Delivery are optional.</summary>
public partial class TablePaymentWindow : Window
{
    /// <summary>
    /// Bindable row for one delivery brand; IsSelected raises PropertyChanged only on a real
    /// change, so the list template can highlight the picked brand.
    /// </summary>
    private sealed class DeliveryBrand(string name, System.Windows.Media.ImageSource? logo) : INotifyPropertyChanged
    {
        private bool _selected;
        public string Name { get; } = name;
        public System.Windows.Media.ImageSource? Logo { get; } = logo;

        public bool IsSelected
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly string _tableName;
    private readonly List<DeliveryBrand> _brands = new();
    /// <summary>
    /// Name of the selected brand, or null when none is selected; OnDeliveryPay acts only when this
    /// is non-blank.
    /// </summary>
    private string? _selectedBrand;

    /// <summary>
    /// Private so the window is only opened through Ask, which reads Action and Method after it
    /// closes.
    /// </summary>
    private TablePaymentWindow(string tableName, bool usePrepaid, IReadOnlyList<string> deliveries, decimal amountDue, int orderCount)
    {
        InitializeComponent();
        _tableName = tableName;
        TitleText.Text = tableName;
        if (!usePrepaid)
        {
            PrepaidButton.Visibility = Visibility.Collapsed;
            // With Prepaid hidden, the Delivery button moves to column 0 and spans three columns
            // to fill the row.
            Grid.SetColumn(DeliveryButton, 0);
            Grid.SetColumnSpan(DeliveryButton, 3);
        }

        // An empty brand list disables Delivery, so the submenu can never open with nothing to
        // pick.
        DeliveryButton.IsEnabled = deliveries.Count > 0;
        foreach (var b in deliveries)
            _brands.Add(new DeliveryBrand(b, EPayBrandImage.LoadMethod(b)));
        DeliveryList.ItemsSource = _brands;

        OrderCountText.Text = orderCount + " Orders";
        // Shows the rounded amount from OrderCalc.GetRoundedDue, not the raw amountDue.
        TotalText.Text = Money.FormatRm(OrderCalc.GetRoundedDue(amountDue));
    }

    public string? Action { get; private set; }
    public string? Method { get; private set; }

    /// <returns>Action + delivery brand (brand null except Delivery).</returns>
    public static (string Action, string Method)? Ask(string tableName, bool usePrepaid, IReadOnlyList<string> deliveries, decimal amountDue, int orderCount)
    {
        var win = new TablePaymentWindow(tableName, usePrepaid, deliveries, amountDue, orderCount);
        // Method stays null for every action except Delivery, despite the tuple's non-null type.
        return DialogChrome.Show(win) == true && !string.IsNullOrWhiteSpace(win.Action)
            ? (win.Action!, win.Method!)
            : null;
    }

    private void Choose(string action, string? method = null)
    {
        Action = action;
        Method = method;
        DialogResult = true;
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // First close exits delivery submenu.
        if (DeliveryPanel.Visibility == Visibility.Visible)
        {
            ShowActions();
            return;
        }
        Close();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Enter is consumed while the brand list is shown and only steps back to the actions.
        if (e.Key == Key.Enter && DeliveryPanel.Visibility == Visibility.Visible)
        {
            ShowActions();
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    private void OnCash(object sender, RoutedEventArgs e) => Choose("Cash");
    private void OnCard(object sender, RoutedEventArgs e) => Choose("Card");
    private void OnEPay(object sender, RoutedEventArgs e) => Choose("ECash");
    private void OnPrepaid(object sender, RoutedEventArgs e) => Choose("Prepaid");
    private void OnPrint(object sender, RoutedEventArgs e) => Choose("Print");
    private void OnCancelOrder(object sender, RoutedEventArgs e) => Choose("Cancel");

    private void OnDelivery(object sender, RoutedEventArgs e)
    {
        ActionPanel.Visibility = Visibility.Collapsed;
        DeliveryPanel.Visibility = Visibility.Visible;
        TitleText.Text = "Delivery payment";
        // Escape stops triggering the close button while in the submenu; ShowActions turns this
        // back on.
        CloseButton.IsCancel = false;
    }

    private void ShowActions()
    {
        DeliveryPanel.Visibility = Visibility.Collapsed;
        ActionPanel.Visibility = Visibility.Visible;
        TitleText.Text = _tableName;
        CloseButton.IsCancel = true;
        // Leaving the submenu drops any brand choice, so re-entering starts with Pay disabled.
        ClearBrand();
    }

    private void OnDeliveryBrand(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is its brand row; clicks from anything else are ignored.
        if (sender is not Button { DataContext: DeliveryBrand brand }) return;
        foreach (var item in _brands)
            item.IsSelected = ReferenceEquals(item, brand);
        _selectedBrand = brand.Name;
        DeliveryPayButton.IsEnabled = true;
    }

    private void OnDeliveryClear(object sender, RoutedEventArgs e) => ClearBrand();

    private void OnDeliveryPay(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_selectedBrand))
            Choose("Delivery", _selectedBrand);
    }

    private void ClearBrand()
    {
        foreach (var item in _brands) item.IsSelected = false;
        _selectedBrand = null;
        DeliveryPayButton.IsEnabled = false;
    }
}
