using NUnit.Framework;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Tests;

/// <summary>
/// The printing jobs, joined as ShellViewModel joins them: PrintOrchestrator over PrinterService
/// over DefaultPrinterSender, with config.json and last-orders.json in a temp folder and loopback
/// listeners for the LAN printers (cashier 127.0.0.1, kitchen 127.0.0.3, bar 127.0.0.4).
/// </summary>
[TestFixture]
[NonParallelizable]
public sealed class PrintingTests
{
    private static readonly byte[] DrawerPulse = [27, 64, 27, 112, 0, 25, 250, 27, 112, 1, 25, 250];

    private readonly List<MenuItem> _menus =
    [
        new() { Id = 101, Name = "Nasi Lemak", PlaceId = 3 },
        new() { Id = 102, Name = "Roti Canai", PlaceId = 3 },
        new() { Id = 201, Name = "Teh Tarik", PlaceId = 4 },
    ];

    private readonly Branch _branch = new() { Sn = 1, Name = "Test Branch", Address = "1 Jalan Test", Sst = 6 };
    private SystemOption _options = null!;
    private List<string> _errorsLogged = null!;
    private string _folder = "";
    private LoopbackPrinter _cashier = null!;
    private LoopbackPrinter _kitchen = null!;
    private LoopbackPrinter _bar = null!;
    private PrinterStore _store = null!;
    private RecordingAlert _alert = null!;
    private PrinterService _printer = null!;
    private LastOrderStore _lastOrders = null!;
    private PrintOrchestrator _print = null!;

    [SetUp]
    public void SetUp()
    {
        _folder = Path.Combine(TestEnvironment.DataHome, "print_" + Guid.NewGuid().ToString("N"));
        _options = SystemOption.CreateDefault();
        _errorsLogged = [];
        _cashier = new LoopbackPrinter("127.0.0.1");
        TcpPrinterTransport.Port = _cashier.Port;
        _kitchen = new LoopbackPrinter("127.0.0.3", _cashier.Port);
        _bar = new LoopbackPrinter("127.0.0.4", _cashier.Port);

        _store = new PrinterStore(Path.Combine(_folder, "config.json"));
        SetPrinters(("127.0.0.1", 1), ("127.0.0.3", 3), ("127.0.0.4", 4));
        _alert = new RecordingAlert();
        _printer = new PrinterService(_store, new DefaultPrinterSender(), _alert);
        _printer.ErrorLogged = message => { lock (_errorsLogged) _errorsLogged.Add(message); };
        _lastOrders = new LastOrderStore(Path.Combine(_folder, "last-orders.json"));
        _print = new PrintOrchestrator(_printer, _lastOrders);
    }

    [TearDown]
    public void TearDown()
    {
        _printer.Dispose();
        _cashier.Dispose();
        _kitchen.Dispose();
        _bar.Dispose();
    }

    private void SetPrinters(params (string Ip, int PlaceId)[] places) =>
        _store.Save(places.Select(p => new PosPrinter { PlaceId = p.PlaceId, Name = PrinterIpUtil.PlaceLabel(p.PlaceId), DeviceId = p.Ip }));

    private static PosOrderItem Line(int line, int itemId, string name, decimal price, int count) =>
        new() { Line = line, ItemId = itemId, Name = name, Price = price, PriceNet = price, Count = count };

    private static PosOrder Table5(params PosOrderItem[] items) =>
        new() { Id = 7, DailyId = 12, RefName = "Table 5", Items = items.ToList(), AmountSubtotal = 20m, AmountTax = 1.2m, AmountDue = 21.2m };

    private static PosSale CashSale(PosOrder order) => new()
    {
        OrderId = order.Id, DailyId = order.DailyId, RefName = order.RefName, Items = order.Items, Type = "Cash",
        Sequence = 345, AmountSubtotal = 20m, AmountTax = 1.2m, AmountDue = 21.2m, RoundedDue = 21.2m,
        AmountTendered = 50m, ChangeDue = 28.8m, Created = "2026-01-05 12:30:00",
    };

    [Test]
    public async Task ConfirmingAnOrderSendsTheCashierSlipAndEachKitchenSlipToItsPlace()
    {
        var order = Table5(Line(1, 101, "Nasi Lemak", 8m, 2), Line(2, 201, "Teh Tarik", 4m, 1));

        await _print.PrintUpdatedOrderAsync(order, _menus, _options, _branch, selectedTab: 0);

        var cashier = await _cashier.WaitForJobsAsync(1);
        var kitchen = await _kitchen.WaitForJobsAsync(1);
        var bar = await _bar.WaitForJobsAsync(1);
        Assert.That(cashier, Has.Count.EqualTo(1));
        Assert.That(cashier[0], Does.Contain("(For Order Slip)").And.Contain("NEW MENU").And.Contain("Table 5")
            .And.Contain("Nasi Lemak").And.Contain("Teh Tarik"));
        Assert.That(kitchen, Has.Count.EqualTo(1));
        Assert.That(kitchen[0], Does.Contain("(For kitchen)").And.Contain("Table 5").And.Contain("Nasi Lemak")
            .And.Not.Contain("Teh Tarik"));
        Assert.That(bar, Has.Count.EqualTo(1));
        Assert.That(bar[0], Does.Contain("(For bar)").And.Contain("Teh Tarik").And.Not.Contain("Nasi Lemak"));
        Assert.That(new LastOrderStore(Path.Combine(_folder, "last-orders.json")).Find(7)?.Items, Has.Count.EqualTo(2));
    }

    [Test]
    public async Task ALaterChangePrintsOnlyTheAddedAndCancelledLines()
    {
        await _print.PrintUpdatedOrderAsync(
            Table5(Line(1, 101, "Nasi Lemak", 8m, 2), Line(2, 201, "Teh Tarik", 4m, 1)), _menus, _options, _branch, 0);
        await _cashier.WaitForJobsAsync(1);

        // Teh Tarik taken off, Roti Canai added, Nasi Lemak as it was.
        await _print.PrintUpdatedOrderAsync(
            Table5(Line(1, 101, "Nasi Lemak", 8m, 2), Line(3, 102, "Roti Canai", 3m, 1)), _menus, _options, _branch, 0);

        var kitchen = await _kitchen.WaitForJobsAsync(2);
        var bar = await _bar.WaitForJobsAsync(2);
        var cashier = await _cashier.WaitForJobsAsync(3);
        Assert.That(kitchen, Has.Count.EqualTo(2));
        Assert.That(kitchen[1], Does.Contain("ADD MENU").And.Contain("Roti Canai").And.Not.Contain("Nasi Lemak"));
        Assert.That(bar, Has.Count.EqualTo(2));
        Assert.That(bar[1], Does.Contain("CANCEL MENU").And.Contain("Teh Tarik").And.Contain("-1"));
        Assert.That(cashier, Has.Count.EqualTo(3));
        Assert.That(cashier[1], Does.Contain("ADD MENU").And.Contain("Roti Canai").And.Not.Contain("Nasi Lemak"));
        Assert.That(cashier[2], Does.Contain("CANCEL MENU").And.Contain("Teh Tarik").And.Not.Contain("Roti Canai"));
    }

    [Test]
    public async Task ACashReceiptKicksTheDrawerFirstAndHoldsTheTotalsAndTheSeller()
    {
        var order = Table5(Line(1, 101, "Nasi Lemak", 10m, 2));
        await _print.PrintUpdatedOrderAsync(order, _menus, _options, _branch, 0);
        await _cashier.WaitForJobsAsync(1);
        _options.StaffSaleTracking = true;

        await _print.PrintReceiptAfterPaymentAsync(order, CashSale(order), _options, _branch, "Aisyah");

        var jobs = _cashier.Jobs;
        Assert.That(jobs, Has.Count.EqualTo(3));
        Assert.That(jobs[1], Is.EqualTo(DrawerPulse));
        Assert.That(_cashier.Texts[2], Does.Contain("TAX INVOICE").And.Contain("I1-0000000000000345").And.Contain("Staff: Aisyah")
            .And.Contain("Nasi Lemak").And.Contain("20.00").And.Contain("21.20").And.Contain("50.00").And.Contain("28.80"));
        // Paid: the next order under this id starts again as NEW.
        Assert.That(_lastOrders.Find(7), Is.Null);
    }

    [Test]
    public async Task AReprintFromTheSaleAloneHoldsTheSaleAndLeavesTheDrawerShut()
    {
        var sale = CashSale(Table5(Line(1, 101, "Nasi Lemak", 10m, 2)));

        await _print.ReprintReceiptAsync(sale, order: null, _options, _branch);

        var jobs = await _cashier.WaitForJobsAsync(1);
        Assert.That(jobs, Has.Count.EqualTo(1));
        Assert.That(_cashier.Jobs[0].Take(DrawerPulse.Length), Is.Not.EqualTo(DrawerPulse));
        Assert.That(jobs[0], Does.Contain("Table 5").And.Contain("Nasi Lemak").And.Contain("21.20").And.Contain("28.80"));
    }

    [Test]
    public async Task TheMoveSlipGoesToTheKitchenAndTheCashier()
    {
        var order = Table5(Line(1, 101, "Nasi Lemak", 8m, 2));

        await _print.PrintMoveAsync(order, "Table 5 >> Table 9", _menus, _options, _branch);

        var kitchen = await _kitchen.WaitForJobsAsync(1);
        var cashier = await _cashier.WaitForJobsAsync(1);
        Assert.That(kitchen.Single(), Does.Contain("MOVE MENU").And.Contain("(Table 5 >> Table 9)").And.Contain("Nasi Lemak"));
        Assert.That(cashier.Single(), Does.Contain("(For Cashier)").And.Contain("MOVE MENU").And.Contain("Nasi Lemak"));
    }

    [Test]
    public async Task TheSalesSummaryPrintsTheNettSalesOnTheCashier()
    {
        var sales = new List<PosSale>
        {
            CashSale(Table5(Line(1, 101, "Nasi Lemak", 10m, 2))),
            CashSale(Table5(Line(1, 201, "Teh Tarik", 10m, 2))),
        };

        await _print.PrintSummaryAsync(sales, "2026-01-05", "2026-01-05 22:10", _options, _branch);

        var jobs = await _cashier.WaitForJobsAsync(1);
        Assert.That(jobs.Single(), Does.Contain("NETT SALES").And.Contain("42.40").And.Contain("2 CASH")
            .And.Contain("END OF REPORT").And.Contain("Printed on 2026-01-05 22:10"));
    }

    [Test]
    public async Task OpeningTheDrawerSendsOnlyTheDrawerPulseToTheCashier()
    {
        await _print.OpenCashDrawerAsync();

        await _cashier.WaitForJobsAsync(1);
        Assert.That(_cashier.Jobs.Single(), Is.EqualTo(DrawerPulse));
        Assert.That(_kitchen.Jobs, Is.Empty);
    }

    [Test]
    public async Task ATakeoutQrTicketCarriesTheNumberAndTheUrl()
    {
        await _printer.PrintTakeoutQrAsync("https://menu.example/Menu/listup?s=1&t=9012&lang=en", 12, _options);

        var jobs = await _cashier.WaitForJobsAsync(1);
        Assert.That(jobs.Single(), Does.Contain("TAKEOUT").And.Contain("12")
            .And.Contain("1P0https://menu.example/Menu/listup?s=1&t=9012&lang=en"));
    }

    [Test]
    public async Task ATestPrintReachesTheRowsPrinter()
    {
        var ok = await _printer.PrintTestAsync(3, "127.0.0.3", "lan");

        var jobs = await _kitchen.WaitForJobsAsync(1);
        Assert.That(ok, Is.True);
        Assert.That(jobs.Single(), Does.Contain("SYTANOR TEST PRINT").And.Contain("placeId=3").And.Contain("device=127.0.0.3"));

        // An address typed in the settings but not saved yet is the one the test print goes to.
        Assert.That(await _printer.PrintTestAsync(3, "127.0.0.4", "lan"), Is.True);
        Assert.That((await _bar.WaitForJobsAsync(1)).Single(), Does.Contain("placeId=3").And.Contain("device=127.0.0.4"));
        Assert.That(_kitchen.Jobs, Has.Count.EqualTo(1));
    }

    [Test]
    public async Task TheProbeMarksAListeningPrinterOnlineAndASilentOneOffline()
    {
        SetPrinters(("127.0.0.1", 1), ("127.0.0.5", 5));
        var changed = new List<string>();
        _printer.LanProbeStatusChanged += host => { lock (changed) changed.Add(host); };

        await _printer.RunLanKeepAliveTickAsync(forceRun: true);

        Assert.That(_printer.GetLanProbeStatus("127.0.0.1")?.Ok, Is.True);
        Assert.That(_printer.GetLanProbeStatus("127.0.0.5")?.Ok, Is.False);
        Assert.That(_printer.GetLanProbeStatus("127.0.0.5")?.ConsecutiveFailures, Is.EqualTo(1));
        Assert.That(changed, Is.EquivalentTo(new[] { "127.0.0.1", "127.0.0.5" }));
        Assert.That(_cashier.Jobs, Is.Empty, "a probe is not a job");

        await _printer.RunLanKeepAliveTickAsync(forceRun: true);
        Assert.That(_printer.GetLanProbeStatus("127.0.0.5")?.ConsecutiveFailures, Is.EqualTo(2));
    }

    [Test]
    public async Task ASendToADeadKitchenPrinterIsRetriedLoggedAndPassedToTheBar()
    {
        SetPrinters(("127.0.0.1", 1), ("127.0.0.6", 3), ("127.0.0.4", 4));

        await _print.PrintUpdatedOrderAsync(Table5(Line(1, 101, "Nasi Lemak", 8m, 2)), _menus, _options, _branch, 0);

        // The retry prompt comes only after the automatic second try has failed too.
        Assert.That(_alert.RetryAsked, Is.EqualTo(new[] { "127.0.0.6" }));
        Assert.That(_errorsLogged.Single(), Does.Contain(">> KITCHEN << PRINTER CONNECTION ERROR"));
        var bar = await _bar.WaitForJobsAsync(1);
        Assert.That(bar.Single(), Does.Contain("MISSING PRINTER >> KITCHEN <<").And.Contain("Nasi Lemak"));
    }

    [Test]
    public void PrinterSettingsSaveToConfigJsonAndLoadBack()
    {
        var config = Path.Combine(_folder, "config.json");
        // The settings put the typed last octet on the saved band; a blank row stays unset.
        var (b0, b1, b2) = PrinterIpUtil.ParseIpBand("10.1.2", "192.168.5.20");
        var prefix = PrinterIpUtil.GetIpPrefix(b0, b1, b2);
        _store.Save(
        [
            new PosPrinter { PlaceId = 1, Name = "Front", DeviceId = PrinterIpUtil.ValidateIpAddress("23", prefix) },
            new PosPrinter { PlaceId = 3, DeviceId = PrinterIpUtil.ValidateIpAddress("192.168.0.31", prefix) },
            new PosPrinter { PlaceId = 4, DeviceId = PrinterIpUtil.ValidateIpAddress("", prefix) },
            new PosPrinter { PlaceId = 5, Connection = "usb", UsbMode = "serial", DeviceId = "COM3" },
            new PosPrinter { PlaceId = 9, Connection = "usb", DeviceId = PrinterIpUtil.ValidateIpAddress("300", prefix) },
        ]);
        _store.SaveIpBand(prefix);

        Assert.That(File.ReadAllText(config), Does.Contain("\"printers\"").And.Contain("\"ipBand\":\"10.1.2\""));
        var loaded = new PrinterStore(config);
        Assert.That(loaded.IpBand, Is.EqualTo("10.1.2"));
        Assert.That(loaded.Printers.Select(p => p.PlaceId), Is.EqualTo(new[] { 1, 3, 4, 5, 6, 9 }));
        Assert.That(loaded.Find(1)!.DeviceId, Is.EqualTo("10.1.2.23"));
        Assert.That(loaded.Find(1)!.Name, Is.EqualTo("Front"));
        Assert.That(loaded.Find(3)!.DeviceId, Is.EqualTo("10.1.2.31"));
        Assert.That(loaded.Find(4)!.DeviceId, Is.EqualTo(""));
        Assert.That((loaded.Find(5)!.Connection, loaded.Find(5)!.UsbMode, loaded.Find(5)!.DeviceId), Is.EqualTo(("usb", "serial", "COM3")));
        Assert.That((loaded.Find(9)!.Connection, loaded.Find(9)!.DeviceId), Is.EqualTo(("lan", "")));
        Assert.That(loaded.Find(6)!.Name, Is.EqualTo("Rice"));
        Assert.That(PrinterIpUtil.ParseIpBand("", "192.168.5.20"), Is.EqualTo(("192", "168", "5")));
        Assert.That(PrinterIpUtil.ParseIpBand(null, ""), Is.EqualTo(("192", "168", "0")));
    }

    /// <summary>Records the prompts; declines every retry, as a cashier pressing Cancel.</summary>
    private sealed class RecordingAlert : IPrinterAlert
    {
        public List<string> RetryAsked { get; } = [];
        public List<string> Errors { get; } = [];

        public bool ConfirmRetry(string printerName, string address, string error)
        {
            lock (RetryAsked) RetryAsked.Add(address);
            return false;
        }

        public void ShowError(string message)
        {
            lock (Errors) Errors.Add(message);
        }
    }
}
