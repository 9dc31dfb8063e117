/*
 * Represents one selectable e-payment method with its logo, loaded once from the given image file.
 * It tracks selected and enabled state and notifies the owner through the optional callback when
 * enablement changes.
 */
using System.Windows.Media;
using PellaVex.Helpers;
using PellaVex.Services;

namespace PellaVex.ViewModels;

public sealed class PaymentEPayChoice : ViewModelBase
{
    private readonly Action? _enabledChanged;
    private bool _selected;
    private bool _enabled;

    public PaymentEPayChoice(string method, string kind, string imageFile, bool enabled, Action? enabledChanged)
    {
        Method = method;
        Kind = kind;
        Logo = EPayBrandImage.Load(imageFile);
        _enabled = enabled;
        _enabledChanged = enabledChanged;
    }

    public string Method { get; }
    public string Kind { get; }
    public ImageSource? Logo { get; }

    public bool IsSelected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            // The callback runs only when the value actually changes, so setting the same value
            // does not notify the owner.
            if (!SetProperty(ref _enabled, value))
                return;

            _enabledChanged?.Invoke();
        }
    }
}
