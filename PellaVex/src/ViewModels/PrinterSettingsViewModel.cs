/*
 * Backs the printer settings screen. The constructor lists installed Windows printers as USB
 * choices and builds a row per stored printer, each wired to save all printers whenever it reports
 * a change. It also loads the IP band that LAN addresses are completed with. Band edits save the
 * prefix immediately, and the commit commands normalize a row's device id against that prefix or
 * the USB sanitizer. AttachOrderSlipByZone must be called separately to load the per-zone
 * order-slip printer choices; each later toggle or zone change writes the system options back. A
 * test print commits and saves the row first, then reports its progress through the row's Status
 * on the UI thread.
 */
using System.Collections.ObjectModel;
using PellaVex.Services;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.ViewModels;

/// <summary>Row for mapping a restaurant table zone to cashier or extra order-slip printer.</summary>
public sealed class OrderSlipZoneRowViewModel : ViewModelBase
{
    /// <summary>
    /// "" means the default route; otherwise a value accepted by OrderSlipZone.IsPrinter.
    /// </summary>
    private string _printer;
    private readonly Action<OrderSlipZoneRowViewModel> _changed;

    public OrderSlipZoneRowViewModel(TableZone zone, string? printer, Action<OrderSlipZoneRowViewModel> changed)
    {
        ZoneId = zone.Id;
        Name = zone.Name;
        // An unrecognized or missing stored value shows as the default choice.
        _printer = OrderSlipZone.IsPrinter(printer) ? printer! : "";
        _changed = changed;
    }

    public int ZoneId { get; }
    public string Name { get; }

    public IReadOnlyList<PrinterChoice> Choices { get; } = new[]
    {
        new PrinterChoice { Value = "", Label = "Default (Cashier + Extra)" },
        new PrinterChoice { Value = "cashier", Label = "Cashier printer" },
        new PrinterChoice { Value = "extra", Label = "Extra order slip printer" },
    };

    public string Printer
    {
        get => _printer;
        set
        {
            // Null becomes "", and the owner is notified only on an actual change.
            if (SetProperty(ref _printer, value ?? ""))
                _changed(this);
        }
    }
}

/// <summary>
/// Edits printer assignments, the LAN IP band, the print-error sound and the order-slip-by-zone
/// routing.
/// </summary>
public sealed class PrinterSettingsViewModel : ViewModelBase
{
    private readonly PrinterStore _store;
    private readonly PrinterService _printer;
    private readonly PosAudioService? _audio;
    /// <summary>
    /// Stays null until AttachOrderSlipByZone, so SaveOrderSlipByZone does nothing before that
    /// call.
    /// </summary>
    private SystemOptionService? _optionService;
    private SystemOption? _options;
    private bool _orderSlipByZoneEnabled;
    /// <summary>
    /// Placeholders only; the constructor overwrites all three bands from ParseIpBand.
    /// </summary>
    private string _band0 = "192";
    private string _band1 = "168";
    private string _band2 = "0";

    public PrinterSettingsViewModel(
        PrinterStore store,
        PrinterService printer,
        IPosWsServer? server = null,
        PosAudioService? audio = null)
    {
        _store = store;
        _printer = printer;
        _audio = audio;
        // The blank first entry is the automatic choice.
        UsbPrinters.Add(new UsbPrinterChoice { Name = "" });
        foreach (var name in WindowsPrinterTransport.ListInstalledPrinters())
        {
            UsbPrinters.Add(new UsbPrinterChoice { Name = name });
            InstalledPrinters.Add(name);
        }

        foreach (var p in store.Printers)
        {
            var row = new PrinterRowViewModel(p);
            // A saved USB printer name that is not installed is still added to the picker so the
            // saved value can be displayed. The match ignores case.
            if (row.IsUsb && !string.IsNullOrWhiteSpace(row.DeviceId)
                && UsbPrinters.All(x => !string.Equals(x.Name, row.DeviceId, StringComparison.OrdinalIgnoreCase)))
            {
                UsbPrinters.Add(new UsbPrinterChoice { Name = row.DeviceId });
            }

            // Each notified change on any row saves the whole printer list.
            row.Attach(PersistPrinters);
            Rows.Add(row);
        }

        BindIp = PrinterIpUtil.GetLocalIpv4();
        // Falls back to the default port when there is no server or it reports no positive port.
        BindPort = server != null && server.Port > 0 ? server.Port : PosSyncService.DefaultPort;
        IsConnected = server?.IsListening == true;

        var (b0, b1, b2) = PrinterIpUtil.ParseIpBand(store.IpBand, BindIp);
        _band0 = b0;
        _band1 = b1;
        _band2 = b2;
        // On first use, when no band is saved but a local IP was found, the derived band is saved
        // right away.
        if (string.IsNullOrWhiteSpace(store.IpBand) && !string.IsNullOrWhiteSpace(BindIp))
            PersistIpBand();

        ResetCommand = new RelayCommand<PrinterRowViewModel>(ResetDevice);
        // Fire-and-forget; TestAsync catches print failures itself and shows them in the row
        // status.
        TestCommand = new RelayCommand<PrinterRowViewModel>(row => _ = TestAsync(row));
        CommitLanCommand = new RelayCommand<PrinterRowViewModel>(CommitLan);
        SelectUsbPrinterCommand = new RelayCommand<PrinterRowViewModel>(CommitUsbPrinter);
    }

    public ObservableCollection<PrinterRowViewModel> Rows { get; } = new();
    public ObservableCollection<string> InstalledPrinters { get; } = new();
    public ObservableCollection<UsbPrinterChoice> UsbPrinters { get; } = new();
    public ObservableCollection<OrderSlipZoneRowViewModel> OrderSlipZoneRows { get; } = new();
    public RelayCommand<PrinterRowViewModel> ResetCommand { get; }
    public RelayCommand<PrinterRowViewModel> TestCommand { get; }
    public RelayCommand<PrinterRowViewModel> CommitLanCommand { get; }
    public RelayCommand<PrinterRowViewModel> SelectUsbPrinterCommand { get; }
    public string BindIp { get; }
    public int BindPort { get; }
    public bool IsConnected { get; }

    public string ConnectionLabel =>
        IsConnected ? "Connected" : "Disconnected";

    public string ConnectionBrush =>
        IsConnected ? "#0FA721" : "#F04141";

    public string PrintErrorSoundLabel => UiText.T(UiText.LoadSavedLang(), "PRINTER_HEALTH.printErrorSound");

    public bool PrintErrorSoundEnabled
    {
        // Reads as true when no audio service was supplied, and setting it then does nothing.
        get => _audio?.PrintErrorSoundEnabled ?? true;
        set
        {
            if (_audio == null || _audio.PrintErrorSoundEnabled == value) return;
            _audio.PrintErrorSoundEnabled = value;
            RaisePropertyChanged(nameof(PrintErrorSoundEnabled));
        }
    }

    public string Band0
    {
        get => _band0;
        // Every keystroke saves the prefix, including partial values.
        set { if (SetProperty(ref _band0, value ?? "")) { RaisePropertyChanged(nameof(IpPreview)); PersistIpBand(); } }
    }

    public string Band1
    {
        get => _band1;
        set { if (SetProperty(ref _band1, value ?? "")) { RaisePropertyChanged(nameof(IpPreview)); PersistIpBand(); } }
    }

    public string Band2
    {
        get => _band2;
        set { if (SetProperty(ref _band2, value ?? "")) { RaisePropertyChanged(nameof(IpPreview)); PersistIpBand(); } }
    }

    public string IpPrefix => PrinterIpUtil.GetIpPrefix(Band0, Band1, Band2);
    public string IpPreview => $"Preview: {IpPrefix}.x";

    /// <summary>Apply current LAN band and USB selection to all printer rows.</summary>
    public void CommitAll()
    {
        foreach (var row in Rows)
        {
            if (row.IsUsb)
                row.ApplyUsbDeviceId(row.DeviceId);
            else
                row.ApplyLanDeviceId(IpPrefix);
        }

        PersistIpBand();
    }

    public void CommitLan(PrinterRowViewModel? row)
    {
        // Ignores null and USB rows.
        if (row == null || row.IsUsb) return;
        row.ApplyLanDeviceId(IpPrefix);
    }

    public void CommitUsbPrinter(PrinterRowViewModel? row)
    {
        if (row == null || !row.IsUsb) return;
        row.ApplyUsbDeviceId(row.DeviceId);
    }

    private void ResetDevice(PrinterRowViewModel? row) => row?.ResetDeviceId();

    /// <summary>
    /// Set only by AttachOrderSlipByZone.
    /// </summary>
    public bool ShowOrderSlipByZone { get; private set; }

    public string OrderSlipByZoneHint =>
        "Order slips only. Cancel slips, takeout and tables without a zone print as before (Cashier + Extra). If Extra has no IP, the slip prints on Cashier.";

    public bool OrderSlipByZoneEnabled
    {
        get => _orderSlipByZoneEnabled;
        set
        {
            if (SetProperty(ref _orderSlipByZoneEnabled, value))
                SaveOrderSlipByZone();
        }
    }

    public void AttachOrderSlipByZone(
        SystemOptionService optionService,
        SystemOption options,
        IReadOnlyList<TableZone> zones,
        IReadOnlyList<PosTable> tables)
    {
        _optionService = optionService;
        _options = options;
        // Any failure while loading hides the zone section instead of propagating.
        try
        {
        var setting = OrderSlipZone.Normalize(options.OrderSlipByZone);
        ShowOrderSlipByZone = OrderSlipZone.CanShow(zones, tables);
            OrderSlipZoneRows.Clear();
            if (ShowOrderSlipByZone)
            {
                foreach (var zone in OrderSlipZone.GetValidZones(zones, tables))
                {
                    // The map is keyed by zone id as a string; a missing key leaves printer null,
                    // which the row shows as the default.
                    setting.Map.TryGetValue(zone.Id.ToString(), out var printer);
                    // Any row change saves the full set of rows.
                    OrderSlipZoneRows.Add(new OrderSlipZoneRowViewModel(zone, printer, _ => SaveOrderSlipByZone()));
                }
            }

            // Assigned to the field rather than the property so that loading does not trigger a
            // save.
            _orderSlipByZoneEnabled = setting.Enabled;
        }
        catch (Exception ex)
        {
            // On failure the enabled flag keeps whatever value it had before.
            AppLog.Warn($"[SETTING][ORDER_SLIP_BY_ZONE] load failed: {ex.Message}");
            ShowOrderSlipByZone = false;
            OrderSlipZoneRows.Clear();
        }
        RaisePropertyChanged(nameof(ShowOrderSlipByZone));
        RaisePropertyChanged(nameof(OrderSlipByZoneEnabled));
    }

    private void SaveOrderSlipByZone()
    {
        // No-op until AttachOrderSlipByZone has supplied the service and the options.
        if (_optionService == null || _options == null) return;
        try
        {
            // Starts from the current stored setting, so map entries for zones without a row here
            // are kept.
            var setting = OrderSlipZone.Normalize(_options.OrderSlipByZone);
            setting.Enabled = _orderSlipByZoneEnabled;
            foreach (var row in OrderSlipZoneRows)
            {
                // Choosing the default removes the zone's key instead of storing "".
                if (OrderSlipZone.IsPrinter(row.Printer))
                    setting.Map[row.ZoneId.ToString()] = row.Printer;
                else
                    setting.Map.Remove(row.ZoneId.ToString());
            }

            _options.OrderSlipByZone = OrderSlipZone.Normalize(setting);
            _optionService.Save(_options);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the on-screen choice stays as edited.
            AppLog.Warn($"[SETTING][ORDER_SLIP_BY_ZONE] save failed: {ex.Message}");
        }
    }

    private void PersistPrinters() => _store.Save(Rows.Select(r => r.ToPrinter()));
    private void PersistIpBand() => _store.SaveIpBand(IpPrefix);

    /// <summary>
    /// Commits and saves the row's device id, then sends a test print and writes the result into
    /// the row's status.
    /// </summary>
    private async Task TestAsync(PrinterRowViewModel? row)
    {
        if (row == null) return;
        if (row.IsUsb)
            row.ApplyUsbDeviceId(row.DeviceId);
        else
            row.ApplyLanDeviceId(IpPrefix);
        PersistPrinters();
        // Values are captured before the await so the print uses what was just committed.
        var placeId = row.PlaceId;
        var deviceId = row.DeviceId ?? "";
        var connection = row.Connection ?? "";
        SetRowStatus(row, "Printing…");
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // status updates go through SetRowStatus.
            var ok = await _printer.PrintTestAsync(placeId, deviceId, connection).ConfigureAwait(false);
            SetRowStatus(row, ok ? "Test print sent — check paper." : "Test failed");
        }
        catch (Exception ex)
        {
            SetRowStatus(row, ex.Message);
        }
    }

    /// <summary>
    /// Marshals the status write to the UI thread because it can be called from an awaited
    /// continuation.
    /// </summary>
    private static void SetRowStatus(PrinterRowViewModel row, string status)
    {
        UiThread.Invoke(() => row.Status = status);
    }
}
