/*
 * Editable state for one configured printer plus two small option types for pickers.
 * PrinterRowViewModel copies a PosPrinter in, normalizes connection to "lan" or "usb" and USB mode
 * to "printer" or "serial", and exposes flags that switch between LAN and USB fields. Connection
 * and UsbMode changes, along with ResetDeviceId and the Apply methods, call the callback passed to
 * Attach; ToPrinter rebuilds a PosPrinter for saving. Setting Name or DeviceId directly does not
 * call that callback.
 */
using System.Text.Json;

using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Helpers;

namespace PellaVex.ViewModels;

/// <summary>
/// Value is what gets stored; Label is what the picker shows.
/// </summary>
public sealed class PrinterChoice
{
    public string Value { get; init; } = "";
    public string Label { get; init; } = "";
}

public sealed class UsbPrinterChoice
{
    public string Name { get; init; } = "";
    /// <summary>
    /// A blank name is the automatic choice and is labelled accordingly.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? "Auto (empty)" : Name;
}

public sealed class PrinterRowViewModel : ViewModelBase
{
    /// <summary>
    /// Null until Attach is called, so NotifyChanged before then only raises HasStatus.
    /// </summary>
    private Action? _changed;
    private string _name = "";
    private string _deviceId = "";
    private string _connection = "lan";
    private string _usbMode = "printer";
    private string _status = "";

    public PrinterRowViewModel(PosPrinter printer)
    {
        PlaceId = printer.PlaceId;
        _name = printer.Name;
        _deviceId = printer.DeviceId;
        // The extra order-slip place is always LAN. For other places, any value other than exactly
        // "usb" becomes "lan".
        _connection = PlaceId == EnumPlaceId.ExtraOrderSlip ? "lan" : printer.Connection == "usb" ? "usb" : "lan";
        _usbMode = printer.UsbMode == "serial" ? "serial" : "printer";
        UsbVendorId = printer.UsbVendorId;
        UsbProductId = printer.UsbProductId;
    }

    public int PlaceId { get; }
    public string PlaceLabel => PrinterIpUtil.PlaceLabel(PlaceId);
    public bool ShowConnection => PrinterIpUtil.ShowsConnection(PlaceId);
    public IReadOnlyList<PrinterChoice> ConnectionOptions { get; } =
    [
        new() { Value = "lan", Label = "LAN" },
        new() { Value = "usb", Label = "USB" }
    ];

    public IReadOnlyList<PrinterChoice> UsbModeOptions { get; } =
    [
        new() { Value = "printer", Label = "Printer" },
        new() { Value = "serial", Label = "Serial" }
    ];

    /// <summary>
    /// IsUsb also requires that the place shows a connection picker; otherwise the LAN fields are
    /// shown.
    /// </summary>
    public bool IsUsb => ShowConnection && Connection == "usb";
    public bool ShowLanFields => !IsUsb;
    public bool ShowUsbFields => IsUsb;
    public bool ShowUsbPrinterPicker => IsUsb && UsbMode != "serial";
    public bool ShowUsbSerialField => IsUsb && UsbMode == "serial";
    public string DevicePlaceholder => IsUsb ? "empty = auto" : "192.168.0.x";

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string DeviceId
    {
        get => _deviceId;
        set => SetProperty(ref _deviceId, value);
    }

    public string Connection
    {
        get => _connection;
        set
        {
            // The extra order-slip place cannot be switched to USB.
            if (PlaceId == EnumPlaceId.ExtraOrderSlip) value = "lan";
            // Returns early when the normalized value is unchanged, so none of the side effects
            // below run.
            if (!SetProperty(ref _connection, value == "usb" ? "usb" : "lan")) return;
            if (IsUsb)
            {
                // Switching to USB sanitizes the existing device id. Switching to LAN keeps the
                // device id but drops the USB vendor and product ids.
                DeviceId = PrinterConfigUtil.SanitizeUsbDeviceId(DeviceId);
                if (string.IsNullOrWhiteSpace(UsbMode)) UsbMode = "printer";
            }
            else
            {
                UsbVendorId = null;
                UsbProductId = null;
            }
            RaiseVisibility();
            NotifyChanged();
        }
    }

    public string UsbMode
    {
        get => _usbMode;
        set
        {
            // Any value other than "serial" is stored as "printer".
            if (!SetProperty(ref _usbMode, value == "serial" ? "serial" : "printer")) return;
            RaiseVisibility();
            NotifyChanged();
        }
    }

    public int? UsbVendorId { get; set; }
    public int? UsbProductId { get; set; }

    public string Status
    {
        get => _status;
        set { if (SetProperty(ref _status, value)) RaisePropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    /// <summary>
    /// Holds a single callback; a later call replaces the earlier one.
    /// </summary>
    public void Attach(Action changed) => _changed = changed;

    /// <summary>
    /// Clears the device id and status and drops the USB ids, then reports the change.
    /// </summary>
    public void ResetDeviceId()
    {
        DeviceId = "";
        UsbVendorId = null;
        UsbProductId = null;
        Status = "";
        NotifyChanged();
    }

    /// <summary>
    /// Completes or validates the device id using the IP prefix built from the settings bands.
    /// </summary>
    public void ApplyLanDeviceId(string prefix)
    {
        DeviceId = PrinterIpUtil.ValidateIpAddress(DeviceId, prefix);
        NotifyChanged();
    }

    /// <summary>
    /// A device id that is blank after sanitizing also clears the USB vendor and product ids.
    /// </summary>
    public void ApplyUsbDeviceId(string? deviceId)
    {
        DeviceId = PrinterConfigUtil.SanitizeUsbDeviceId(deviceId ?? "");
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            UsbVendorId = null;
            UsbProductId = null;
        }
        NotifyChanged();
    }

    /// <summary>
    /// The device id is sanitized again for USB and trimmed for LAN, so values typed directly into
    /// DeviceId are normalized on save.
    /// </summary>
    public PosPrinter ToPrinter() => new()
    {
        Name = Name,
        DeviceId = Connection == "usb" ? PrinterConfigUtil.SanitizeUsbDeviceId(DeviceId) : DeviceId.Trim(),
        PlaceId = PlaceId,
        Connection = Connection == "usb" ? "usb" : "lan",
        UsbMode = UsbMode,
        UsbVendorId = UsbVendorId,
        UsbProductId = UsbProductId
    };

    private void RaiseVisibility()
    {
        RaisePropertyChanged(nameof(IsUsb));
        RaisePropertyChanged(nameof(ShowLanFields));
        RaisePropertyChanged(nameof(ShowUsbFields));
        RaisePropertyChanged(nameof(ShowUsbPrinterPicker));
        RaisePropertyChanged(nameof(ShowUsbSerialField));
        RaisePropertyChanged(nameof(DevicePlaceholder));
    }

    /// <summary>
    /// Raises the status flag and then runs the owner's callback, if one is attached.
    /// </summary>
    private void NotifyChanged()
    {
        RaisePropertyChanged(nameof(HasStatus));
        _changed?.Invoke();
    }
}
