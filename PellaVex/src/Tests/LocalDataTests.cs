using NUnit.Framework;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Tests;

/// <summary>
/// The local data jobs: the POS's SQLite file in a temp folder, the services joined as App joins
/// them, and the stand-in server on loopback.
/// </summary>
[TestFixture]
public sealed class LocalDataTests
{
    private SessionService _session = null!;
    private RestApiService _api = null!;
    private DatabaseService _db = null!;
    private LocalPosRepository _local = null!;
    private SaleRepository _sales = null!;
    private SaleApiService _saleApi = null!;
    private PosLocalBootstrap _bootstrap = null!;
    private MenuResource _menu = null!;

    [SetUp]
    public async Task SetUp()
    {
        (_session, _api) = await StandIn.SignInAsync();
        _menu = (await new MenuResourceService(_api, _session).LoadAsync()).Resource;
        (_db, _bootstrap) = await LocalPos.StartAsync(_session, _api, _menu);
        _local = _bootstrap.Local;
        _sales = _bootstrap.Sales;
        _saleApi = (SaleApiService)_bootstrap.Transport;
    }

    [TearDown]
    public void TearDown() => _db.Dispose();

    private Task<string> ScalarAsync(string sql) =>
        _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToString(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        });

    private PosOrder Order(params (string Name, decimal Price, int Count)[] lines)
    {
        var order = new PosOrder();
        var orders = new OrderService();
        foreach (var (name, price, count) in lines)
        {
            var menu = _menu.Items.First(m => m.ResolvedName == name);
            var item = orders.CreateOrderItem(menu, _session.CurrentBranch!, count, takeout: false);
            item.Price = price;
            OrderCalc.ApplyTax(item, false);
            order.Items.Add(item);
        }
        orders.Recalc(order, _session.CurrentBranch!, SystemOption.CreateDefault(), 0, _menu.Items);
        return order;
    }

    private async Task<(PosTable Table, PosOrder Order)> SeatAsync(int tableId, PosOrder order)
    {
        var table = (await _local.GetTablesAsync()).Single(t => t.Table.Id == tableId).Table;
        await _local.SaveTableOrderAsync(table, order);
        return (table, order);
    }

    private Task<PaymentOutcome> PayCashAsync(PosTable table, PosOrder order) =>
        new PaymentService(_sales, _local, _saleApi, _bootstrap.Sequence).CompleteAsync(
            order, table, "Cash",
            new PaymentPayData { AmountDue = order.AmountDue, AmountTendered = 100m, ChangeDue = 100m - OrderCalc.GetRoundedDue(order.AmountDue), PaymentMethod = "Cash" },
            (decimal)_session.CurrentBranch!.ServiceCharge, _session.AccessToken);

    /// <summary>A cash payment made while the server cannot be reached: the sale stays local only.</summary>
    private async Task<PaymentOutcome> PayCashWhileServerDownAsync(PosTable table, PosOrder order)
    {
        var url = Environment.GetEnvironmentVariable(RestApiService.ApiUrlVariable);
        Environment.SetEnvironmentVariable(RestApiService.ApiUrlVariable, "http://127.0.0.1:1");
        try
        {
            return await PayCashAsync(table, order);
        }
        finally
        {
            Environment.SetEnvironmentVariable(RestApiService.ApiUrlVariable, url);
        }
    }

    [Test]
    public async Task BootstrapCreatesTheDatabaseAndMirrorsTheMenu()
    {
        Assert.That(File.Exists(_db.DatabasePath), Is.True);
        Assert.That(await ScalarAsync("SELECT COUNT(1) FROM tb_items"), Is.EqualTo(_menu.Items.Count.ToString()));
        Assert.That(await ScalarAsync("SELECT COUNT(1) FROM tb_categories"), Is.EqualTo(_menu.Categories.Count.ToString()));
        Assert.That(await ScalarAsync("SELECT price FROM tb_items WHERE name = 'Chicken Rice'"), Is.EqualTo("10.9"));
        Assert.That(_bootstrap.JoinedTables.Select(t => t.Table.Name), Does.Contain("Table19"));
        Assert.That(_bootstrap.JoinedTables.Single(t => t.Table.Name == "Table5").Table.DisplayName, Is.EqualTo("T5"));
    }

    [Test]
    public async Task ATableOrderIsSavedAndReadBackWhole()
    {
        var (_, order) = await SeatAsync(3, Order(("Fried Rice", 12.50m, 2), ("Iced Tea", 3.50m, 1)));

        var back = (await _local.GetTablesAsync()).Single(t => t.Table.Id == 3);

        Assert.That(back.Table.OrderId, Is.EqualTo(order.Id));
        Assert.That(back.Table.Status, Is.EqualTo(EnumTableStatus.Ordered));
        Assert.That(back.Order!.Items.Select(i => (i.Name, i.Count)), Is.EqualTo(new[] { ("Fried Rice", 2), ("Iced Tea", 1) }));
        Assert.That(back.Order.AmountDue, Is.EqualTo(order.AmountDue));
        Assert.That(back.Order.AmountServiceCharge, Is.GreaterThan(0m));
    }

    [Test]
    public async Task TakeoutsAndTicketsKeepTheirOwnStatusApartFromTheOrders()
    {
        var takeout = new PosTakeout { Name = "T-1", Status = 0 };
        await _local.AddTakeoutAsync(takeout);
        await _local.SaveTakeoutOrderAsync(takeout, Order(("Fried Rice", 12.50m, 1)));
        takeout.Status = EnumTableStatus.Paid;
        await _local.UpdateTakeoutAsync(takeout);
        var ticket = new PosTicket { Kind = "delivery", Name = "D-1", DeliveryType = "grab" };
        await _local.AddTicketAsync(ticket);
        await _local.SaveTicketOrderAsync(ticket, Order(("Iced Tea", 3.50m, 2)));
        ticket.Status = EnumTableStatus.Paid;
        await _local.UpdateTicketAsync(ticket);

        var takeoutBack = (await _local.GetTakeoutsAsync()).Single(t => t.Name == "T-1");
        var ticketBack = (await _local.GetTicketsAsync("delivery")).Single(t => t.Name == "D-1");

        Assert.That(takeoutBack.Status, Is.EqualTo(EnumTableStatus.Paid));
        Assert.That(takeoutBack.Order.Status, Is.EqualTo(EnumOrderStatus.Ordered));
        Assert.That(takeoutBack.Order.Items.Single().Name, Is.EqualTo("Fried Rice"));
        Assert.That(ticketBack.Status, Is.EqualTo(EnumTableStatus.Paid));
        Assert.That(ticketBack.Order.Status, Is.EqualTo(EnumOrderStatus.Ordered));
        Assert.That(ticketBack.Order.Delivery, Is.True);
        Assert.That(ticketBack.DeliveryType, Is.EqualTo("grab"));
    }

    [Test]
    public async Task APreOrderTicketKeepsItsOnlineOrderNumber()
    {
        await _local.AddTicketAsync(new PosTicket { Kind = "preorder", Name = "PRE-ORDER4321", OrderSn = 4321 });

        var back = (await _local.GetTicketsAsync("preorder")).Single(t => t.Name == "PRE-ORDER4321");

        Assert.That(back.OrderSn, Is.EqualTo(4321));
    }

    [Test]
    public async Task ACashCheckoutWritesTheSaleAndCashupAndGetsTheServersSaleId()
    {
        var (table, order) = await SeatAsync(4, Order(("Fried Rice", 12.50m, 2)));

        var outcome = await PayCashAsync(table, order);

        Assert.That(outcome.Synced, Is.True, outcome.UploadError);
        Assert.That(outcome.BackendSaleId, Is.GreaterThan(0));
        var day = BusinessDay.GetToday(0);
        var sale = (await _sales.GetSalesUnSyncedAsync()).Concat(await _sales.GetSalesAsync("2000-01-01 00:00:00", "2999-12-31 23:59:59"))
            .Single(s => s.Id == outcome.LocalSaleId);
        Assert.That(sale.SaleId, Is.EqualTo(outcome.BackendSaleId));
        Assert.That(sale.Synced, Is.EqualTo(1));
        Assert.That(sale.Type, Is.EqualTo("Cash"));
        Assert.That(sale.Items.Single().Count, Is.EqualTo(2));
        var cashup = await _sales.GetCashupAsync(day);
        Assert.That(cashup!.AmountCash, Is.EqualTo(order.AmountDue));
        Assert.That(cashup.CountCash, Is.EqualTo(1));
        var freed = (await _local.GetTablesAsync()).Single(t => t.Table.Id == 4).Table;
        Assert.That(freed.OrderId, Is.EqualTo(0));
    }

    [Test]
    public async Task ASaleMadeWhileTheServerIsDownIsUploadedByTheNextSync()
    {
        var (table, order) = await SeatAsync(5, Order(("Iced Tea", 3.50m, 3)));
        var outcome = await PayCashWhileServerDownAsync(table, order);
        Assert.That(outcome.Synced, Is.False);
        Assert.That((await _sales.GetSalesUnSyncedAsync()).Select(s => s.Id), Does.Contain(outcome.LocalSaleId));

        var left = await new UnsyncedSaleService(_sales, _saleApi).TrySyncAsync(_session.AccessToken);

        Assert.That(left, Is.EqualTo(0));
        var all = await _api.GetV2Async(BackupRecoveryService.SalesAllPath, _session.AccessToken);
        var synced = (await _sales.GetSalesAsync("2000-01-01 00:00:00", "2999-12-31 23:59:59")).Single(s => s.Id == outcome.LocalSaleId);
        Assert.That(synced.SaleId, Is.GreaterThan(0));
        Assert.That(all.Response.EnumerateArray().Select(r => r.GetProperty("sale_id").ToString()), Does.Contain(synced.SaleId.ToString()));
        Assert.That(_sales.CashupResend.Read(), Is.Empty);
    }

    [Test]
    public async Task ADayIsOpenedThenClosed()
    {
        var day = "2030-01-0" + Random.Shared.Next(1, 9);
        var days = new CashupDayService(_sales, _saleApi);
        var cashup = await _sales.GetOrCreateCashupAsync(day);
        cashup.Open10Rm = 5;
        cashup.Open1Rm = 3;

        await days.OpenAsync(cashup, _session.AccessToken);
        Assert.That((await _sales.GetCashupAsync(day))!.OpenAmountCash, Is.EqualTo(53m));
        Assert.That(CashupDayService.IsBusinessClosed(day), Is.False);

        var closed = await days.CloseAsync(cashup, _session.AccessToken);

        Assert.That(closed.ClosedAmountCash, Is.EqualTo(53m));
        Assert.That((await _sales.GetCashupAsync(day))!.CloseDate, Is.Not.Empty);
        Assert.That(CashupDayService.IsBusinessClosed(day), Is.True);
        Assert.That(_sales.CashupResend.Read().Select(p => p.Day), Does.Not.Contain(day));
    }

    private sealed class NoTables : ISaleRollbackHost
    {
        public PosTable FindTableByRefName(string refName) => null!;
        public void ApplyRestoredTable(PosTable table, PosOrder order) { }
    }

    [Test]
    public async Task AVoidedSaleReversesTheCashup()
    {
        var (table, order) = await SeatAsync(6, Order(("Fried Rice", 12.50m, 1)));
        await PayCashAsync(table, order);
        var day = BusinessDay.GetToday(0);
        var before = (await _sales.GetCashupAsync(day))!;
        var sale = (await _sales.GetSalesAsync("2000-01-01 00:00:00", "2999-12-31 23:59:59")).Single(s => s.OrderId == order.Id);

        var result = await new SaleCancelService(_sales, _local, _saleApi).VoidAsync([sale], before, _session.AccessToken);

        Assert.That(result.Success, Is.True, result.Message);
        var after = (await _sales.GetCashupAsync(day))!;
        Assert.That(after.AmountCash, Is.EqualTo(before.AmountCash));
        Assert.That(after.AmountCash, Is.EqualTo(0m));
        Assert.That(after.CountCash, Is.EqualTo(0));
        Assert.That((await _sales.GetSalesAsync("2000-01-01 00:00:00", "2999-12-31 23:59:59")).Single(s => s.Id == sale.Id).Status, Is.EqualTo(2));
        var rollback = await new SaleCancelService(_sales, _local, _saleApi).RollbackAsync(sale, new NoTables(), after, _session.AccessToken);
        Assert.That(rollback.Success, Is.False);
    }

    [Test]
    public async Task AVoidOfASaleTheServerNeverHadStillSendsTheCashup()
    {
        var (table, order) = await SeatAsync(9, Order(("Iced Tea", 3.50m, 2)));
        var outcome = await PayCashWhileServerDownAsync(table, order);
        var day = BusinessDay.GetToday(0);
        var sale = (await _sales.GetSalesUnSyncedAsync()).Single(s => s.Id == outcome.LocalSaleId);
        lock (StandIn.Store.Gate)
            StandIn.Store.Cashups.Remove(day);

        var result = await new SaleCancelService(_sales, _local, _saleApi).VoidAsync([sale], (await _sales.GetCashupAsync(day))!, _session.AccessToken);

        Assert.That(result.Message, Is.EqualTo("Voided 1 sale(s)"));
        Assert.That(_sales.CashupResend.Read().Select(p => p.Day), Does.Not.Contain(day));
        lock (StandIn.Store.Gate)
            Assert.That(StandIn.Store.Cashups[day]["countCash"]!.GetValue<int>(), Is.EqualTo(0));
    }

    /// <summary>Stands for the WPF UI thread: everything posted to it runs on its one thread.</summary>
    private sealed class UiThreadContext : SynchronizationContext, IDisposable
    {
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
        public readonly Thread Thread;

        public UiThreadContext()
        {
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                    callback(state);
            }) { IsBackground = true };
            Thread.Start();
        }

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public Task<T> RunAsync<T>(Func<Task<T>> work)
        {
            var started = new TaskCompletionSource<Task<T>>();
            Post(_ => started.SetResult(work()), null);
            return started.Task.Unwrap();
        }

        public void Dispose() => _queue.CompleteAdding();
    }

    /// <summary>The floor as the main screen hands it on; like WPF, it refuses a change from another thread.</summary>
    private sealed class UiFloor(PosTable table, Thread uiThread) : ISaleRollbackHost
    {
        public PosOrder? Restored;
        public PosTable FindTableByRefName(string refName) => table;

        public void ApplyRestoredTable(PosTable restoredTable, PosOrder order)
        {
            if (Thread.CurrentThread != uiThread)
                throw new InvalidOperationException("The floor was changed from a thread other than the UI thread");
            Restored = order;
        }
    }

    [Test]
    public async Task ARollbackReturnsTheOrderToItsTableOnTheUiThread()
    {
        var (table, order) = await SeatAsync(8, Order(("Fried Rice", 12.50m, 1)));
        await PayCashAsync(table, order);
        var cashup = (await _sales.GetCashupAsync(BusinessDay.GetToday(0)))!;
        var sale = (await _sales.GetSalesAsync("2000-01-01 00:00:00", "2999-12-31 23:59:59")).Single(s => s.OrderId == order.Id);
        var freed = (await _local.GetTablesAsync()).Single(t => t.Table.Id == 8).Table;
        using var ui = new UiThreadContext();
        var floor = new UiFloor(freed, ui.Thread);

        var result = await ui.RunAsync(() => new SaleCancelService(_sales, _local, _saleApi).RollbackAsync(sale, floor, cashup, _session.AccessToken));

        Assert.That(result.Success, Is.True, result.Message);
        Assert.That(floor.Restored!.Items.Single().Name, Is.EqualTo("Fried Rice"));
        Assert.That((await _local.GetTablesAsync()).Single(t => t.Table.Id == 8).Table.OrderId, Is.EqualTo(floor.Restored.Id));
    }

    [Test]
    public async Task BackupThenRecoveryRestoresTheFiles()
    {
        var layout = AppPaths.GetFile("layout.json");
        await File.WriteAllTextAsync(layout, """[{"zone":1}]""");
        var (table, order) = await SeatAsync(7, Order(("Iced Tea", 3.50m, 1)));
        await PayCashAsync(table, order);
        await BackupRecoveryService.UploadAsync(_api, _local, _session.AccessToken);
        File.Delete(layout);
        await _sales.DeleteAllSalesAsync();

        var result = await BackupRecoveryService.DownloadAsync(_api, _local, _sales, _session.AccessToken);

        Assert.That(await File.ReadAllTextAsync(layout), Is.EqualTo("""[{"zone":1}]"""));
        Assert.That(result.SalesImported, Is.EqualTo(result.SalesRemote));
        Assert.That(await _sales.GetSalesAsync("2000-01-01 00:00:00", "2999-12-31 23:59:59"), Is.Not.Empty);
    }

    [Test]
    public async Task AHeldSaleIsRecalled()
    {
        var held = new HeldSale { ItemCount = 2, Total = 7m, Cart = new HeldCart { Lines = [new HeldCartLine { Name = "Iced Tea", Count = 2 }] } };

        var id = await _local.AddHeldSaleAsync(held);
        var recalled = (await _local.GetHeldSalesAsync()).Single(h => h.Id == id);
        await _local.DeleteHeldSaleAsync(id);

        Assert.That(recalled.Cart.Lines.Single().Name, Is.EqualTo("Iced Tea"));
        Assert.That(recalled.Total, Is.EqualTo(7m));
        Assert.That((await _local.GetHeldSalesAsync()).Select(h => h.Id), Does.Not.Contain(id));
    }
}
