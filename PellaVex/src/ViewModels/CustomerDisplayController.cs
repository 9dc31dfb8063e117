using System.Windows;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

/// <summary>
/// Drives the customer display: a borderless window on the second monitor, there only while a
/// second screen exists and the cashier has not switched dual screen off. The content lives in
/// <see cref="ViewModel"/>, so it is kept while the window comes and goes.
/// </summary>
public sealed class CustomerDisplayController : IDisposable
{
    /// <summary>Every open display window, so login, logout and exit can close them all.</summary>
    private static readonly List<CustomerDisplayWindow> LiveWindows = [];
    private readonly SystemOption _options;
    private CustomerDisplayWindow? _window;
    private bool _disposed;

    public CustomerDisplayController(Branch branch, SystemOption options)
    {
        _options = options;
        ViewModel = new CustomerDisplayViewModel(branch.Name, method => PaymentRequested?.Invoke(method));
        ShowIdle();
        RefreshAttachment();
    }

    public CustomerDisplayViewModel ViewModel { get; }

    public bool IsBill => ViewModel.IsBill;

    /// <summary>A pay button on the display: "Cash", "Card" or "E-Pay".</summary>
    public event Action<string>? PaymentRequested;

    public void ShowBill(PosOrder snapshot, string displayName) => ViewModel.ShowBill(snapshot, displayName);

    /// <summary>An empty cart puts the idle screen back.</summary>
    public void ShowMartCart(PosOrder cart)
    {
        if (cart.Items.Count == 0) ShowIdle();
        else ViewModel.ShowCart(cart);
    }

    /// <summary>Read from the options each time, so a new image chosen in System options shows.</summary>
    public void ShowIdle() => ViewModel.ShowIdle(_options.CustomerDisplayImagePath);

    /// <summary>Opens or closes the window to match the dual-screen switch and the monitors present.</summary>
    public void RefreshAttachment()
    {
        var area = _disposed || DualScreenStore.IsDisabled() ? null : SecondScreen();
        if (area is { } at && _window == null)
        {
            var window = new CustomerDisplayWindow(ViewModel) { Left = at.X + 1, Top = at.Y + 1 };
            window.Closed += (_, _) =>
            {
                LiveWindows.Remove(window);
                if (_window == window) _window = null;
            };
            _window = window;
            LiveWindows.Add(window);
            window.Show();
        }
        else if (area == null)
        {
            _window?.Close();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _window?.Close();
    }

    public static void Shutdown()
    {
        foreach (var window in LiveWindows.ToList())
            window.Close();
    }

    /// <summary>
    /// The top-left corner of the screen beside the primary one, taken from the virtual screen
    /// that spans all monitors; null with a single monitor.
    /// </summary>
    private static Point? SecondScreen()
    {
        var left = SystemParameters.VirtualScreenLeft;
        var top = SystemParameters.VirtualScreenTop;
        if (SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth)
            return new Point(left < 0 ? left : SystemParameters.PrimaryScreenWidth, top);
        if (SystemParameters.VirtualScreenHeight > SystemParameters.PrimaryScreenHeight)
            return new Point(left, top < 0 ? top : SystemParameters.PrimaryScreenHeight);
        return null;
    }
}
