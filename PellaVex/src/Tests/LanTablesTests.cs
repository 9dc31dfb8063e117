using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using NUnit.Framework;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Tests;

/// <summary>
/// The cashier's LAN hub: the real PosWsServer on a free port with PosNetworkHandler behind it, a
/// ClientWebSocket on loopback playing the kitchen display or a tablet, and the POS's SQLite file
/// in a temp folder. The table rules of TableOps are checked on orders priced by OrderService.
/// </summary>
[TestFixture]
public sealed class LanTablesTests
{
    private SessionService _session = null!;
    private MenuResource _menu = null!;
    private DatabaseService _db = null!;
    private LocalPosRepository _local = null!;
    private PosWsServer _server = null!;
    private CashierHost _host = null!;
    private readonly List<Peer> _peers = [];

    [OneTimeSetUp]
    public async Task SignIn()
    {
        (_session, var api) = await StandIn.SignInAsync();
        _menu = (await new MenuResourceService(api, _session).LoadAsync()).Resource;
    }

    [SetUp]
    public async Task SetUp()
    {
        (_db, var bootstrap) = await LocalPos.StartAsync(_session, new RestApiService(new HttpClient(), _session), _menu);
        _local = bootstrap.Local;

        // Port 0 takes a free port; the app passes nothing and gets 8888.
        _server = new PosWsServer(0);
        _host = new CashierHost(_server, _local, bootstrap.FloorData.Tables.ToList(), _menu, _session.CurrentBranch!);
        _server.Start();
    }

    [TearDown]
    public async Task TearDown()
    {
        foreach (var peer in _peers)
            await peer.DisposeAsync();
        _peers.Clear();
        _server.Dispose();
        _db.Dispose();
    }

    private async Task<Peer> ConnectAsync()
    {
        var peer = await Peer.ConnectAsync(_server.Port);
        _peers.Add(peer);
        return peer;
    }

    private MenuItem Menu(string name) => _menu.Items.First(m => m.ResolvedName == name);

    private PosOrderItem Line(string name, int count) =>
        new OrderService().CreateOrderItem(Menu(name), _session.CurrentBranch!, count, takeout: false);

    private Task<string> ScalarAsync(string sql) =>
        _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToString(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        });

    /// <summary>The lines of the table's saved order, read back from tb_orders.</summary>
    private async Task<List<(string Name, int Count)>> SavedLinesAsync(int tableId)
    {
        var back = (await _local.GetTablesAsync()).Single(t => t.Table.Id == tableId);
        return back.Order?.Items.Select(i => (i.Name, i.Count)).ToList() ?? [];
    }

    /// <summary>A tablet's whole-table packet: the table as the hub sent it, with the given order.</summary>
    private object WireTable(int tableId, PosOrder order) =>
        PosSyncMapper.ToWireTable(_host.FindTable(tableId)!, order);

    private static object AddOp(MenuItem menu, int count) =>
        new { op = "add", item = new { itemId = menu.ResolvedId, name = menu.ResolvedName, price = menu.ResolvedPrice, count } };

    [Test]
    public async Task ADisplayGetsTheSnapshotAndThenEachTableSave()
    {
        var display = await ConnectAsync();
        await display.SendAsync(101, 2);
        var snapshot = await display.ExpectAsync(200);
        Assert.That(snapshot.GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("id").GetInt32()), Does.Contain(3));
        Assert.That(snapshot.GetProperty("menus").GetArrayLength(), Is.EqualTo(_menu.Items.Count));

        var tablet = await ConnectAsync();
        await tablet.SendAsync(100, WireTable(3, new PosOrder { Items = [Line("Fried Rice", 2), Line("Iced Tea", 1)] }));

        var push = await display.ExpectAsync(201);
        Assert.That(push.GetProperty("id").GetInt32(), Is.EqualTo(3));
        Assert.That(push.GetProperty("order").GetProperty("items").GetArrayLength(), Is.EqualTo(2));
        Assert.That(await SavedLinesAsync(3), Is.EqualTo(new[] { ("Fried Rice", 2), ("Iced Tea", 1) }));
        Assert.That(await ScalarAsync("SELECT status FROM tb_tables WHERE id = 3"), Is.EqualTo("1"));
    }

    [Test]
    public async Task ATabletLocksItsTableUntilItLeaves()
    {
        var first = await ConnectAsync();
        await first.SendAsync(107, 5);
        var opened = await first.ExpectAsync(200);
        Assert.That(opened.GetProperty("table").GetProperty("id").GetInt32(), Is.EqualTo(5));
        Assert.That(opened.GetProperty("occupiedTableIds").EnumerateArray().Select(x => x.GetInt32()), Is.EqualTo(new[] { 5 }));

        var second = await ConnectAsync();
        await second.SendAsync(107, 5);
        var refused = await second.ExpectAsync(215);
        Assert.That(refused.GetProperty("msgid").GetString(), Is.EqualTo("Table is already in use"));

        await first.DisposeAsync();
        await WaitUntilAsync(() => _server.GetClientTablePos(5) == null);
        await second.SendAsync(107, 5);
        Assert.That((await second.ExpectAsync(200)).GetProperty("table").GetProperty("id").GetInt32(), Is.EqualTo(5));
    }

    [TestCase(false)]
    [TestCase(true)]
    public async Task AWholeTableEditKeepsSavedLinesAndAddsTheExtraAsANewLine(bool dropLineNumbers)
    {
        var tablet = await ConnectAsync();
        await tablet.SendAsync(107, 4);
        await tablet.ExpectAsync(200);
        await tablet.SendAsync(100, WireTable(4, new PosOrder { Items = [Line("Fried Rice", 2)] }));
        var saved = await tablet.ExpectAsync(201);
        var order = JsonSerializer.Deserialize<PosOrder>(saved.GetProperty("order").GetRawText(), OrderJson.Options)!;
        var firstDue = order.AmountDue;

        // The tablet raises the saved line from 2 to 3 and sends the whole table back.
        order.Items[0].Count = 3;
        // A client that sends its lines without their numbers has them matched by item.
        if (dropLineNumbers)
            order.Items[0].Line = 0;
        await tablet.SendAsync(100, WireTable(4, order));
        await tablet.ExpectAsync(201);

        Assert.That(await SavedLinesAsync(4), Is.EqualTo(new[] { ("Fried Rice", 2), ("Fried Rice", 1) }));
        var back = (await _local.GetTablesAsync()).Single(t => t.Table.Id == 4).Order!;
        Assert.That(back.Id, Is.EqualTo(order.Id));
        Assert.That(back.AmountDue, Is.GreaterThan(firstDue));
        Assert.That(_host.Updated, Has.Count.EqualTo(2));
    }

    [Test]
    public async Task LineOperationsReachTheOrderAreAckedAndPrintTheDelta()
    {
        var tablet = await ConnectAsync();
        await tablet.SendAsync(107, 6);
        await tablet.ExpectAsync(200);

        await tablet.SendAsync(109, new { tableId = 6, clientSeq = 1, ops = new[] { AddOp(Menu("Fried Rice"), 3) } });
        var ack = await tablet.ExpectAsync(216);
        Assert.That(ack.GetProperty("success").GetBoolean(), Is.True);
        Assert.That(ack.GetProperty("clientSeq").GetInt32(), Is.EqualTo(1));
        Assert.That(await SavedLinesAsync(6), Is.EqualTo(new[] { ("Fried Rice", 3) }));
        Assert.That(_host.Kitchen.Single(), Is.EqualTo(("NEW", "Fried Rice", 3)));

        await tablet.SendAsync(109, new { tableId = 6, clientSeq = 2, ops = new object[] { new { op = "setQty", line = 1, count = 1 }, AddOp(Menu("Iced Tea"), 1) } });
        Assert.That((await tablet.ExpectAsync(216)).GetProperty("success").GetBoolean(), Is.True);
        Assert.That(await SavedLinesAsync(6), Is.EqualTo(new[] { ("Fried Rice", 1), ("Iced Tea", 1) }));
        Assert.That(_host.Kitchen.Skip(1), Is.EquivalentTo(new[] { ("ADD", "Iced Tea", 1), ("CANCEL", "Fried Rice", -2) }));
    }

    [Test]
    public async Task AFailedBatchChangesNothingAndSendsBackTheServersCopy()
    {
        var tablet = await ConnectAsync();
        await tablet.SendAsync(107, 7);
        await tablet.ExpectAsync(200);
        await tablet.SendAsync(109, new { tableId = 7, clientSeq = 1, ops = new[] { AddOp(Menu("Iced Tea"), 2) } });
        await tablet.ExpectAsync(216);

        // The add would succeed on its own; the unknown line fails the whole batch.
        await tablet.SendAsync(109, new { tableId = 7, clientSeq = 2, ops = new object[] { AddOp(Menu("Fried Rice"), 1), new { op = "removeLine", line = 9 } } });

        var ack = await tablet.ExpectAsync(216);
        Assert.That(ack.GetProperty("success").GetBoolean(), Is.False);
        Assert.That(ack.GetProperty("message").GetString(), Does.Contain("line=9"));
        var copy = await tablet.ExpectAsync(201);
        Assert.That(copy.GetProperty("order").GetProperty("items").GetArrayLength(), Is.EqualTo(1));
        Assert.That(await SavedLinesAsync(7), Is.EqualTo(new[] { ("Iced Tea", 2) }));
        Assert.That(_host.Kitchen, Has.Count.EqualTo(1));
    }

    [Test]
    public async Task CancelTableSendsTheKitchenCancelAndFreesTheTable()
    {
        var tablet = await ConnectAsync();
        await tablet.SendAsync(107, 8);
        await tablet.ExpectAsync(200);
        await tablet.SendAsync(109, new { tableId = 8, clientSeq = 1, ops = new[] { AddOp(Menu("Fried Rice"), 2) } });
        await tablet.ExpectAsync(216);
        var orderId = await ScalarAsync("SELECT orderId FROM tb_tables WHERE id = 8");

        await tablet.SendAsync(103, new { tableId = 8 });
        var push = await tablet.ExpectAsync(201);

        Assert.That(push.GetProperty("order").GetProperty("items").GetArrayLength(), Is.EqualTo(0));
        Assert.That(_host.Kitchen.Last(), Is.EqualTo(("CANCEL", "Fried Rice", 2)));
        Assert.That(await ScalarAsync("SELECT orderId || ',' || status FROM tb_tables WHERE id = 8"), Is.EqualTo("0,0"));
        Assert.That(await ScalarAsync($"SELECT COUNT(1) FROM tb_orders WHERE id = {orderId}"), Is.EqualTo("0"));
    }

    [Test]
    public async Task AStaffCallCarriesTheRequestLabel()
    {
        var tablet = await ConnectAsync();
        await tablet.SendAsync(108, new { tableId = 2, request = new { code = "WATER", label_en = "Water" } });
        await WaitUntilAsync(() => _host.Calls.Count > 0);
        Assert.That(_host.Calls.Single(), Is.EqualTo((2, "WATER", "Water")));
    }

    [Test]
    public async Task BadPacketsAreAnsweredOrSkippedAndTheServerKeepsServing()
    {
        var tablet = await ConnectAsync();
        await tablet.SendRawAsync("{not json");
        await tablet.SendAsync(109, new { tableId = 3, clientSeq = 5, ops = new[] { new { op = "add", item = new { itemId = 987654, count = 1 } } } });
        var ack = await tablet.ExpectAsync(216);
        Assert.That(ack.GetProperty("success").GetBoolean(), Is.False);
        Assert.That(ack.GetProperty("message").GetString(), Does.Contain("menu not found"));

        await tablet.SendAsync(107, 3);
        Assert.That((await tablet.ExpectAsync(200)).GetProperty("table").GetProperty("id").GetInt32(), Is.EqualTo(3));
        var other = await ConnectAsync();
        await other.SendAsync(101, 2);
        await other.ExpectAsync(200);
    }

    [Test]
    public void TheFloorDrawsTheDividersTheRelayoutSaved()
    {
        var tables = Enumerable.Range(1, 4).Select(id => new PosTable { Id = id, Name = "Table" + id })
            .Append(new PosTable { Id = SplitTables.Ids[0], Split = 1, OrderId = 7, SplitFromTable = 1 }).ToList();
        // As RelayoutViewModel stores a zone: a width marker, a vertical divider, a horizontal one.
        var layout = new ZoneLayout
        {
            Zones =
            [
                new ZoneSlot { Divider = true, Columns = 2 }, new ZoneSlot { TableId = 1 }, new ZoneSlot { TableId = 2 },
                new ZoneSlot { Divider = true, Vertical = true, Name = "Bar" }, new ZoneSlot { TableId = 3 },
                new ZoneSlot { Divider = true, Name = "Patio" }, new ZoneSlot(), new ZoneSlot { TableId = 4 },
            ],
        };

        var bands = TableDataService.VisibleBands(tables, [layout], 0, customMode: true);

        var drawn = bands.Select(b => b.Title + ": " + string.Join(" | ", b.Columns.Select(c =>
            $"{c.Title}[{c.GridColumns}] {string.Join(",", c.Tables.Select(t => t.Id))}")));
        Assert.That(drawn, Is.EqualTo(new[] { ": [2] 1,2 | Bar[1] 3", "Patio: [2] 0,4,100001" }));
    }

    // --- TableOps: moves, joins, separations and splits keep the money where it belongs ---

    private PosOrder Priced(params PosOrderItem[] items)
    {
        var order = new OrderService().CreateOrder(1, "T1");
        order.Items.AddRange(items);
        Recalc(order);
        return order;
    }

    private void Recalc(PosOrder order) =>
        new OrderService().Recalc(order, _session.CurrentBranch!, SystemOption.CreateDefault(), 0, _menu.Items);

    [Test]
    public void AMovedOrderKeepsItsLinesAndTotalButStartsAsANewOrder()
    {
        var from = Priced(Line("Fried Rice", 2), Line("Iced Tea", 1));
        from.Id = 40;
        from.DailyId = 9;
        var to = new PosTable { Id = 12, Name = "Table12", DisplayName = "T12" };

        var moved = TableOps.CopyOrderForMove(from, to);
        TableOps.CopyTableMeta(new PosTable { Status = 1, GuestCount = 3, PartySize = 3, OrderId = 40 }, to);

        Assert.That((moved.Id, moved.DailyId, moved.RefId, moved.RefName), Is.EqualTo((0, 0, 12, "T12")));
        Assert.That(moved.AmountDue, Is.EqualTo(from.AmountDue));
        Assert.That(moved.Items.Select(i => (i.Name, i.Count)), Is.EqualTo(from.Items.Select(i => (i.Name, i.Count))));
        Assert.That((to.Status, to.GuestCount, to.PartySize, to.OrderId), Is.EqualTo((1, 3, 3, 0)));
    }

    [Test]
    public void AJoinBillsTheGroupTotalAndAReleaseGoesBackToEachOwnTotal()
    {
        var host = new PosTable { Id = 2 };
        var guest = new PosTable { Id = 5 };
        var hostOrder = Priced(Line("Fried Rice", 2));
        hostOrder.RefId = 2;
        var guestOrder = Priced(Line("Iced Tea", 3));
        guestOrder.RefId = 5;
        TableOps.AddDiscount(guestOrder, "Reduced", 10, "0");

        TableOps.ApplyJoin(guest, guestOrder, host, hostOrder);
        Recalc(hostOrder);
        Recalc(guestOrder);
        TableOps.UpdateAmountDueGroup(2, [hostOrder, guestOrder]);

        var sum = hostOrder.AmountDue + guestOrder.AmountDue;
        Assert.That((host.GroupId, guest.GroupId, guestOrder.GroupId), Is.EqualTo((2, 2, 2)));
        Assert.That(guestOrder.DiscountData, Is.Empty);
        Assert.That(TableOps.PayAmountDue(hostOrder), Is.EqualTo(sum));
        Assert.That(TableOps.PayAmountDue(guestOrder), Is.EqualTo(sum));
        var bill = TableOps.CreateGroupOrder(hostOrder, [hostOrder, guestOrder], (decimal)_session.CurrentBranch!.ServiceCharge);
        Assert.That(bill.Items.Select(i => i.Name), Is.EqualTo(new[] { "Fried Rice", "Iced Tea" }));
        Assert.That(bill.AmountDue, Is.EqualTo(sum));

        TableOps.ReleaseJoin(guest, guestOrder);
        Assert.That((guest.GroupId, guestOrder.GroupId, guestOrder.AmountDueGroup), Is.EqualTo((0, 0, 0m)));
        Assert.That(TableOps.PayAmountDue(guestOrder), Is.EqualTo(guestOrder.AmountDue));
    }

    [Test]
    public void SeparatingMovesOnlyTheChosenCountsAndTheTotalStaysWhole()
    {
        var from = Priced(Line("Fried Rice", 3), Line("Iced Tea", 2));
        TableOps.ReAlignLines(from);
        var before = from.AmountDue;
        var to = new OrderService().CreateOrder(9, "T9");
        var pick = OrderJson.CloneItem(from.Items[0]);
        pick.Count = 2;
        var tooMany = OrderJson.CloneItem(from.Items[1]);
        tooMany.Count = 5;

        TableOps.SeparateItems(from, to, [pick, tooMany]);
        Recalc(from);
        Recalc(to);

        Assert.That(from.Items.Select(i => (i.Name, i.Count, i.Line)), Is.EqualTo(new[] { ("Fried Rice", 1, 1) }));
        Assert.That(to.Items.Select(i => (i.Name, i.Count, i.Line)), Is.EqualTo(new[] { ("Fried Rice", 2, 1), ("Iced Tea", 2, 2) }));
        Assert.That(from.AmountDue + to.AmountDue, Is.EqualTo(before));
    }

    [Test]
    public void ASplitAndItsUndoBringTheBillBackAsItWas()
    {
        var source = Priced(Line("Fried Rice", 2), Line("Iced Tea", 2));
        TableOps.ReAlignLines(source);
        source.Created = "2030-01-01 12:00:00";
        var before = source.AmountDue;
        var moved = OrderJson.CloneItem(source.Items[1]);
        moved.Count = 1;

        // As SplitBillAsync: onto a new split order, lines renumbered by the caller.
        var split = new OrderService().CreateOrder(SplitTables.Ids[0], "T1");
        TableOps.SeparateItems(source, split, [moved], copyOpenMeta: true, realign: false);
        TableOps.ReAlignLines(source);
        TableOps.ReAlignLines(split);
        Recalc(source);
        Recalc(split);
        Assert.That(split.Created, Is.EqualTo(source.Created));
        Assert.That(source.AmountDue + split.AmountDue, Is.EqualTo(before));

        // As UndoSplitAsync reopening the source order: every split line goes back.
        var back = split.Items.Select(OrderJson.CloneItem).ToList();
        TableOps.SeparateItems(split, source, back, copyOpenMeta: false, realign: false);
        TableOps.ReAlignLines(source);
        Recalc(source);

        Assert.That(split.Items, Is.Empty);
        Assert.That(source.AmountDue, Is.EqualTo(before));
        Assert.That(source.Items.Sum(i => i.Count), Is.EqualTo(4));
    }

    private static async Task WaitUntilAsync(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!done())
        {
            if (DateTime.UtcNow > until) Assert.Fail("timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>A kitchen display or tablet on loopback, speaking the hub's {id, data} frames.</summary>
    private sealed class Peer : IAsyncDisposable
    {
        private readonly ClientWebSocket _ws = new();

        public static async Task<Peer> ConnectAsync(int port)
        {
            var peer = new Peer();
            await peer._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            return peer;
        }

        public Task SendAsync(int id, object data) => SendRawAsync(PosPacketCodec.Encode(id, data));

        public Task SendRawAsync(string text) =>
            _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>Reads packets until one with this id arrives and returns its data.</summary>
        public async Task<JsonElement> ExpectAsync(int id)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var buffer = new byte[1 << 16];
            while (true)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(buffer, timeout.Token);
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var packet = PosPacketCodec.Decode(Encoding.UTF8.GetString(ms.ToArray()));
                if (packet.Id == id)
                    return JsonDocument.Parse(packet.Data).RootElement.Clone();
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (_ws.State == WebSocketState.Open)
            {
                try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (WebSocketException) { }
            }
            _ws.Dispose();
        }
    }

    /// <summary>
    /// The cashier side of IPosSyncHost as MainPosViewModel plays it, on the real repository and
    /// order service, with slips recorded instead of printed. Messages are handled one at a time,
    /// as PosSyncService does on the UI thread, and table changes are pushed as its
    /// BroadcastSyncTable does.
    /// </summary>
    private sealed class CashierHost : IPosSyncHost
    {
        private readonly PosWsServer _server;
        private readonly LocalPosRepository _local;
        private readonly List<PosTable> _tables;
        private readonly MenuResource _menu;
        private readonly OrderService _orders = new();
        private readonly Dictionary<int, PosOrder> _ordersByTable = new();
        private readonly SemaphoreSlim _ui = new(1, 1);
        private readonly PosNetworkHandler _handler;

        public CashierHost(PosWsServer server, LocalPosRepository local, List<PosTable> tables, MenuResource menu, Branch branch)
        {
            _server = server;
            _local = local;
            _tables = tables;
            _menu = menu;
            Branch = branch;
            _handler = new PosNetworkHandler(server, this);
            server.MessageReceived += (client, packet) => _ = HandleAsync(client, packet);
        }

        public List<(string Slip, string Name, int Count)> Kitchen { get; } = [];
        public List<PosOrder> Updated { get; } = [];
        public List<(int TableId, string Code, string Label)> Calls { get; } = [];

        private async Task HandleAsync(PosWsClient client, PosPacket packet)
        {
            await _ui.WaitAsync();
            try
            {
                var reply = await _handler.OnMessageAsync(client, packet);
                if (reply.Id > 0)
                    _server.Send(client.Uuid, reply);
            }
            finally
            {
                _ui.Release();
            }
        }

        private void Broadcast(PosTable table, PosOrder order)
        {
            var packet = new PosPacket { Id = 201, Data = PosPacketCodec.ToDataString(PosSyncMapper.ToWireTable(table, order)) };
            _server.SendToPlaces(packet, [2]);
            _server.SendToTablePos(packet, table.Id);
        }

        public IReadOnlyList<PosTable> GetTables() => _tables;
        public PosTable FindTable(int tableId) => _tables.FirstOrDefault(t => t.Id == tableId)!;

        public PosOrder GetOrCreateOrder(PosTable table)
        {
            if (_ordersByTable.TryGetValue(table.Id, out var existing))
                return existing;
            var order = _orders.CreateOrder(table.Id, table.DisplayName);
            _ordersByTable[table.Id] = order;
            return order;
        }

        public IReadOnlyList<MenuItem> GetMenus() => _menu.Items;
        public IReadOnlyList<Category> GetCategories() => _menu.Categories;
        public IReadOnlyList<TableZone> GetTableZones() => [];
        public IReadOnlyList<ZoneLayout> GetZoneLayouts() => [];
        public IReadOnlyList<object> GetStaffs() => [];
        public Branch Branch { get; }
        public SystemOption Options { get; } = SystemOption.CreateDefault();
        public int SelectedTableId => 0;
        public MenuItem FindMenuItem(int itemId) => _menu.Items.FirstOrDefault(m => m.ResolvedId == itemId)!;
        public PosOrderItem CreateOrderItem(MenuItem menu) => _orders.CreateOrderItem(menu, Branch, 1, false);

        public async Task PersistIncomingTableAsync(PosTable table, PosOrder order)
        {
            OrderService.SetOrderItemLine(order);
            _orders.Recalc(order, Branch, Options, 0, _menu.Items);
            _ordersByTable[table.Id] = order;
            await _local.SaveTableOrderAsync(table, order);
            Broadcast(table, order);
        }

        public Task PrintUpdatedOrderAsync(PosOrder order)
        {
            Updated.Add(order);
            return Task.CompletedTask;
        }

        public Task PrintsKitchenAsync(PosOrder order, string slipType)
        {
            Kitchen.AddRange(order.Items.Select(i => (slipType, i.Name, i.Count)));
            return Task.CompletedTask;
        }

        public async Task CancelTableAsync(int tableId)
        {
            var table = FindTable(tableId);
            if (table.OrderId > 0)
                await _local.DeleteOrderAsync(table.OrderId);
            await _local.ResetPaidTableAsync(table);
            _ordersByTable.Remove(tableId);
            Broadcast(table, PosSyncMapper.CreateEmptyOrder(table));
        }

        public void RefreshSelectedIf(int tableId)
        {
        }

        public void SetStaffCall(int tableId, string datetime, string requestCode, string requestLabel) =>
            Calls.Add((tableId, requestCode, requestLabel));
    }
}
