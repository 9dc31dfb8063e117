using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using NUnit.Framework;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Tests;

/// <summary>
/// The sales list and its day tools, the cash-up, online orders, the mini-mart search and menu
/// maintenance: the services their screens use, SQLite in a temp folder, the stand-in on loopback.
/// Days of their own (2031) keep these sales apart from the other fixtures' on the shared stand-in.
/// </summary>
[TestFixture]
public sealed class SalesMenusTests
{
    private SessionService _session = null!;
    private RestApiService _api = null!;
    private DatabaseService _db = null!;
    private LocalPosRepository _local = null!;
    private SaleRepository _sales = null!;
    private SaleApiService _saleApi = null!;
    private PosLocalBootstrap _bootstrap = null!;
    private MenuResource _menu = null!;

    private Branch Branch => _session.CurrentBranch!;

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

    private static string Day(int month) => $"2031-{month:00}-{Random.Shared.Next(1, 28):00}";

    private static string Shift(string day, int days) =>
        DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string At(string day, int addDays, string time) => Shift(day, addDays) + " " + time;

    private async Task<PosSale> AddSaleAsync(string created, string type, decimal due, int dailyId = 0, int status = 0)
    {
        var sale = new PosSale { Created = created, Type = type, RoundedDue = due, AmountDue = due, DailyId = dailyId, Status = status, RefName = "Table1" };
        await _sales.AddSaleAsync(sale);
        return sale;
    }

    private Task<List<PosSale>> ListAsync(string day, int openTime, int closeTime, string type = "", string dailyId = "")
    {
        var (begin, end) = BusinessDay.GetSalesCreatedRange(day, day, openTime, closeTime);
        return _sales.GetSalesAsync(begin, end, type, "", dailyId);
    }

    private Task ExecAsync(string sql, params (string Name, object Value)[] values) =>
        _db.ExecuteAsync(conn =>
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in values)
                cmd.Parameters.AddWithValue(name, value);
            cmd.ExecuteNonQuery();
        });

    private PosOrder Order(params (string Name, int Count)[] lines)
    {
        var orders = new OrderService();
        var order = orders.CreateOrder(0, "Cashier");
        order.Takeout = true;
        foreach (var (name, count) in lines)
            order.Items.Add(orders.CreateOrderItem(_menu.Items.First(m => m.ResolvedName == name), Branch, count, takeout: true));
        orders.Recalc(order, Branch, SystemOption.CreateDefault(), 0, _menu.Items);
        return order;
    }

    [Test]
    public async Task TheSalesListHoldsTheBusinessDayAndItsFilters()
    {
        // Open at 10, closing at 2 after midnight.
        var day = Day(1);
        await AddSaleAsync(At(day, 0, "09:30:00"), "Cash", 5m);
        var noon = await AddSaleAsync(At(day, 0, "12:00:00"), "Cash", 12.50m, dailyId: 5);
        var late = await AddSaleAsync(At(day, 0, "23:30:00"), "Credit Card", 20m, dailyId: 6);
        var afterMidnight = await AddSaleAsync(At(day, 1, "01:30:00"), "Cash", 7.80m, dailyId: 7);
        var voided = await AddSaleAsync(At(day, 0, "14:00:00"), "Cash", 3m, status: 2);
        await AddSaleAsync(At(day, 1, "03:30:00"), "Cash", 9m);

        var all = await ListAsync(day, 10, 2);
        var cash = await ListAsync(day, 10, 2, type: "Cash");
        var daily6 = await ListAsync(day, 10, 2, dailyId: "6");

        Assert.That(all.Select(s => s.Id), Is.EqualTo(new[] { voided.Id, afterMidnight.Id, late.Id, noon.Id }));
        Assert.That(cash.Select(s => s.Id), Is.EquivalentTo(new[] { noon.Id, afterMidnight.Id, voided.Id }));
        Assert.That(daily6.Single().Id, Is.EqualTo(late.Id));
        Assert.That(SaleListRules.CanVoid(voided), Is.False);
        Assert.That(SaleListRules.NeedsVoidPassword(daily6, Branch.Sn), Is.False);
        Assert.That(SaleListRules.NeedsVoidPassword(all, Branch.Sn), Is.True);
        Assert.That(SaleListRules.NeedsVoidPassword(all, 38), Is.False);

        // Half past midnight still belongs to the day before, as the sale at 01:30 does.
        var nextDay = DateTime.ParseExact(Shift(day, 1), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        Assert.That(BusinessDay.GetToday(2, nextDay.AddMinutes(30)), Is.EqualTo(day));
        Assert.That(BusinessDay.GetToday(2, nextDay.AddHours(3)), Is.EqualTo(Shift(day, 1)));
    }

    [Test]
    public async Task ADayUploadedThenCheckedMatchesAndOneSidedSalesAreFixed()
    {
        // The stand-in's branch hours (seed) decide its days, so the list uses the same.
        var day = Day(2);
        var sales = new List<PosSale>();
        foreach (var (time, due) in new[] { ("12:00:00", 10m), ("15:00:00", 20m), ("18:00:00", 30m), ("20:00:00", 40m) })
            sales.Add(await AddSaleAsync(At(day, 0, time), "Cash", due));

        await SaleDaySync.UploadDayAsync(_api, _sales, DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture), _session.AccessToken);
        var uploaded = await ListAsync(day, Branch.OpenTime, Branch.CloseTime);
        var allOk = await SaleDaySync.VerifyAsync(_api, uploaded, day, day, _session.AccessToken);

        Assert.That(uploaded.All(s => s.Synced == 1 && s.SaleId > 0), Is.True);
        Assert.That((allOk.Ok, allOk.Rows.Count), Is.EqualTo((4, 0)));

        // One sale gone from the POS, one never uploaded, one changed on the POS.
        await ExecAsync("DELETE FROM tb_sales WHERE id = @id", ("@id", sales[0].Id));
        var fresh = await AddSaleAsync(At(day, 0, "21:00:00"), "Cash", 50m);
        await ExecAsync("UPDATE tb_sales SET roundedDue = '99.00' WHERE id = @id", ("@id", sales[1].Id));
        var broken = await SaleDaySync.VerifyAsync(_api, await ListAsync(day, Branch.OpenTime, Branch.CloseTime), day, day, _session.AccessToken);

        Assert.That((broken.Ok, broken.LocalOnly, broken.Mismatch, broken.RemoteOnly), Is.EqualTo((2, 1, 1, 1)));
        var remoteOnly = broken.Rows.Single(r => r.StatusType == "REMOTE_ONLY");
        Assert.That(remoteOnly.RemoteSaleId, Is.EqualTo(uploaded.Single(s => s.Id == sales[0].Id).SaleId));
        Assert.That(broken.Rows.Single(r => r.StatusType == "LOCAL_ONLY").LocalId, Is.EqualTo(fresh.Id));
        Assert.That(broken.Rows.Single(r => r.StatusType == "MISMATCH").RemoteAmount, Is.EqualTo(20m));

        await SaleDaySync.FixLocalOnlyAsync(_saleApi, _sales, [fresh], _session.AccessToken);
        Assert.That(await SaleDaySync.FixRemoteOnlyAsync(_api, _sales, [remoteOnly.RemoteSaleId], _session.AccessToken), Is.EqualTo(1));
        var fixedUp = await SaleDaySync.VerifyAsync(_api, await ListAsync(day, Branch.OpenTime, Branch.CloseTime), day, day, _session.AccessToken);

        Assert.That((fixedUp.Ok, fixedUp.LocalOnly, fixedUp.RemoteOnly, fixedUp.Mismatch), Is.EqualTo((4, 0, 0, 1)));
    }

    [Test]
    public async Task ADayDownloadedReplacesTheLocalSalesOfThatDayOnly()
    {
        var day = Day(3);
        await AddSaleAsync(At(day, 0, "12:00:00"), "Cash", 10m);
        await AddSaleAsync(At(day, 0, "13:00:00"), "Credit Card", 15m);
        await SaleDaySync.UploadDayAsync(_api, _sales, DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture), _session.AccessToken);
        var otherDay = await AddSaleAsync(At(day, -1, "12:00:00"), "Cash", 4m);
        await ExecAsync("UPDATE tb_sales SET roundedDue = '1.00' WHERE created LIKE @day", ("@day", day + "%"));
        await AddSaleAsync(At(day, 0, "14:00:00"), "Cash", 6m);

        var result = await SaleDaySync.DownloadDayAsync(_api, _sales, day, Branch.OpenTime, Branch.CloseTime, _session.AccessToken);

        Assert.That(result, Is.EqualTo((2, 0)));
        var back = await ListAsync(day, Branch.OpenTime, Branch.CloseTime);
        Assert.That(back.Select(s => s.RoundedDue), Is.EquivalentTo(new[] { 10m, 15m }));
        Assert.That(back.All(s => s.Synced == 1), Is.True);
        var before = await ListAsync(Shift(day, -1), 0, 0);
        Assert.That(before.Select(s => s.Id), Does.Contain(otherDay.Id));
    }

    [Test]
    public async Task TheOpeningFloatAndTheCloseFiguresFollowTheDaysSales()
    {
        var day = BusinessDay.GetToday(0);
        var days = new CashupDayService(_sales, _saleApi);
        var cashup = await _sales.GetOrCreateCashupAsync(day);
        cashup.Open10Rm = 5;
        cashup.Open1Rm = 3;
        cashup.Open50Cent = 2;
        await days.OpenAsync(cashup, _session.AccessToken);
        Assert.That((await _sales.GetCashupAsync(day))!.OpenAmountCash, Is.EqualTo(54m));

        // Paid as the mini-mart pays: the order kept locally first, then the payment.
        var payment = new PaymentService(_sales, _local, _saleApi, _bootstrap.Sequence);
        var paid = new List<(string Method, PosOrder Order)>();
        foreach (var (method, order) in new[] { ("Cash", Order(("Fried Rice", 2))), ("Cash", Order(("Iced Tea", 1))), ("Credit Card", Order(("Chicken Rice", 1))) })
        {
            order.Id = await _local.AddOrderAsync(order);
            await payment.CompleteAsync(order, new PosTable { Id = 0, OrderId = order.Id }, method,
                new PaymentPayData { AmountDue = OrderCalc.GetRoundedDue(order.AmountDue), AmountTendered = OrderCalc.GetRoundedDue(order.AmountDue), PaymentMethod = method },
                0m, _session.AccessToken, 0, 0, CancellationToken.None, serviceType: "M");
            paid.Add((method, order));
        }

        cashup = (await _sales.GetCashupAsync(day))!;
        var daySales = await ListAsync(day, 0, 0);
        var cashSales = paid.Where(p => p.Method == "Cash").Sum(p => OrderCalc.GetRoundedDue(p.Order.AmountDue));
        Assert.That(cashup.AmountCash, Is.EqualTo(cashSales));
        Assert.That(CashupCloseCalc.CountNonCash(daySales), Is.EqualTo(new Dictionary<string, int> { ["Credit Card"] = 1 }));
        Assert.That(daySales.All(s => s.ServiceType == EnumServiceType.Mart), Is.True);

        // The drawer: the float and the cash taken, in notes of 10 and coins of 0.05.
        var tens = (int)((54m + cashSales) / 10m);
        var cents = (int)((54m + cashSales - tens * 10m) / 0.05m);
        var drawer = CashupCloseCalc.DrawerTotal(cents, 0, 0, 0, 0, 0, tens, 0, 0, 0);
        var net = CashupCloseCalc.NetCash(drawer, cashup.OpenAmountCash);
        Assert.That(CashupCloseCalc.OverShort(net, 0m, Money.Round2(cashup.AmountCash)), Is.EqualTo(0m));
        Assert.That(CashupCloseCalc.OverShort(CashupCloseCalc.NetCash(drawer - 10m, cashup.OpenAmountCash), 0m, Money.Round2(cashup.AmountCash)), Is.EqualTo(-10m));

        // The count survives leaving the close screen, for that day only.
        ClosingCashDraftStore.Save(new ClosingCashDraft { Day = day, Count10Rm = tens, ECashes = { ["Credit Card"] = 1 } });
        Assert.That(ClosingCashDraftStore.Load(day)!.ECashes["Credit Card"], Is.EqualTo(1));
        Assert.That(ClosingCashDraftStore.Load("2031-12-31"), Is.Null);

        cashup.ClosedAmountCash = drawer;
        var closed = await days.CloseAsync(cashup, _session.AccessToken);
        Assert.That(closed.ClosedAmountTotal, Is.EqualTo(Money.Round2(drawer + cashup.AmountCard + cashup.AmountECash)));
        Assert.That(closed.ClosedAmountDue, Is.EqualTo(cashup.AmountTotal));
        Assert.That(CashupDayService.IsBusinessClosed(day), Is.True);
    }

    [Test]
    public async Task AnOnlinePreOrderBecomesATicketWithItsLinesAndDeliveryFee()
    {
        // Placed as the customer's phone places it, with no POS token.
        using var phone = new HttpClient();
        var placed = await phone.PostAsJsonAsync(StandIn.Url + "/OnlinePreOrder", new
        {
            name = "Aminah",
            phone = "012-3456789",
            type = "delivery",
            delivery_fee = 5,
            delivery_fee_item_id = 900,
            items = new object[]
            {
                new { itemId = 11, count = 2, name = "Fried Rice" },
                new { itemId = 21, count = 1, name = "Iced Tea", memo = "less ice" },
                new { itemId = 900, count = 1, price = 5, name = "Delivery" },
            },
            order = new { grand_total = 33.5 },
        });
        var sn = (await placed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("response").GetProperty("sn").GetInt32();
        Assert.That((await _api.GetAsync("/OnlinePreOrder/count", _session.AccessToken)).TotalRows, Is.GreaterThan(0));

        // What the inbox's accept does with a pre-order (CreatePreOrderAsync).
        var list = await _api.GetAsync("/OnlinePreOrder", _session.AccessToken);
        var row = OnlineOrderMapper.ParseList(list.Response).Select(OnlineOrderMapper.ToDraft).Single(d => d.Sn == sn);
        var orders = new OrderService();
        var order = orders.CreateOrder(row.Sn, $"PRE-ORDER{row.Sn}");
        order.Takeout = true;
        order.ExtraCharge = (decimal)row.DeliveryFee;
        var feeItemId = DeliveryFee.ResolveItemId(row, Branch.DeliveryFeeItemId);
        foreach (var line in OnlineOrderMapper.ParseItems(row.ItemsJson))
        {
            var item = line.ItemId == feeItemId
                ? DeliveryFee.BuildItem(line, "", (decimal)Branch.Sst, Branch.SstWithPrice)
                : orders.CreateOrderItem(_menu.Items.Single(m => m.ResolvedId == line.ItemId), Branch, line.Count, takeout: true);
            item!.Memo = line.Memo;
            order.Items.Add(item);
        }
        if (DeliveryFee.HasDeliveryFee(order.Items))
            order.ExtraCharge = 0;
        orders.Recalc(order, Branch, SystemOption.CreateDefault(), 4, _menu.Items);
        var ticket = new PosTicket { Kind = "preorder", Name = row.Name, Phone = row.Phone, ContactName = row.Name, OrderSn = row.Sn, Status = 1, Order = order };
        await _local.AddTicketAsync(ticket);
        order.RefId = ticket.Id;
        await _local.SaveTicketOrderAsync(ticket, order);
        var done = await _api.PutFormAsync("/OnlinePreOrder/done", [], _session.AccessToken);

        var back = (await _local.GetTicketsAsync("preorder")).Single(t => t.Id == ticket.Id);
        Assert.That((back.Name, back.Phone), Is.EqualTo(("Aminah", "012-3456789")));
        Assert.That(back.Order.Items.Select(i => (i.Name, i.Count)), Is.EqualTo(new[] { ("Fried Rice", 2), ("Iced Tea", 1), ("Delivery", 1) }));
        Assert.That(back.Order.Items[1].Memo, Is.EqualTo("less ice"));
        Assert.That(DeliveryFee.IsDeliveryFee(back.Order.Items[2]), Is.True);
        Assert.That(back.Order.ExtraCharge, Is.EqualTo(0m));
        Assert.That(back.Order.Items[2].Price, Is.EqualTo(5m));
        Assert.That(DeliveryFee.OnlineGrandTotal(row.OrderJson), Is.EqualTo(33.5m));
        Assert.That(done.Status, Is.True);
        Assert.That((await _api.GetAsync("/OnlinePreOrder/count", _session.AccessToken)).TotalRows, Is.EqualTo(0));
        Assert.That((await _api.GetAsync("/OnlinePreOrder/load", _session.AccessToken)).Response.EnumerateArray()
            .Select(r => r.GetProperty("sn").GetInt32()), Does.Contain(sn));
    }

    [Test]
    public async Task QrOrdersOfOneTableAreMergedAndABlockedAddressCannotOrder()
    {
        using var phone = new HttpClient();
        async Task<HttpResponseMessage> PlaceAsync(int table, int itemId) =>
            await phone.PostAsJsonAsync(StandIn.Url + "/OnlineOrder",
                new { table_no = table, amount_due = 12.5, items = new[] { new { itemId, count = 1 } } });
        await PlaceAsync(8, 11);
        await PlaceAsync(8, 11);
        await PlaceAsync(9, 21);

        var rows = OnlineOrderMapper.ParseList((await _api.GetAsync("/OnlineOrder", _session.AccessToken)).Response)
            .Select(OnlineOrderMapper.ToDraft).Where(d => d.TableNo is 8 or 9).ToList();
        var merged = OnlineOrderMapper.MergeQrOrders(rows);

        Assert.That(OnlineOrderMapper.FindDoubtTableNos(rows), Is.EquivalentTo(new[] { 8 }));
        Assert.That(OnlineOrderMapper.ParseItems(merged.Single(m => m.TableNo == 8).ItemsJson).Count, Is.EqualTo(2));
        var ip = rows[0].ClientIp;
        Assert.That((await _api.PutFormAsync("/OnlineOrder/done",
            [new("p_sns", string.Join(",", rows.Select(r => r.Sn)))], _session.AccessToken)).Status, Is.True);
        Assert.That((await _api.GetAsync("/OnlineOrder", _session.AccessToken)).Response.EnumerateArray()
            .Select(r => r.GetProperty("sn").GetInt32()).Intersect(rows.Select(r => r.Sn)), Is.Empty);

        Assert.That((await _api.PutFormAsync("/OnlineOrder/block_ip", [new("p_ip", ip)], _session.AccessToken)).Status, Is.True);
        var refused = await (await PlaceAsync(8, 11)).Content.ReadFromJsonAsync<JsonElement>();
        var recent = OnlineOrderMapper.ParseList((await _api.GetAsync("/OnlineOrder/recent", _session.AccessToken)).Response)
            .Select(OnlineOrderMapper.ToDraft).Where(d => rows.Any(r => r.Sn == d.Sn)).ToList();

        Assert.That(refused.GetProperty("status").GetBoolean(), Is.False);
        Assert.That(recent.All(d => d.IpBlocked), Is.True);
    }

    [Test]
    public void TheMiniMartFindsByNameBarcodeAndWeighedLabel()
    {
        var items = MiniMartCatalog.MartItems(
        [
            new MenuItem { ItemId = 1, Name = "Jasmine Rice 5kg", ItemNumber = "9556001000011", UnitPrice = 25.9 },
            new MenuItem { ItemId = 2, Name = "Brown Rice", ItemNumber = "9556001000028", UnitPrice = 12, OutOfStock = 1 },
            new MenuItem { ItemId = 3, Name = "Bananas (kg)", ItemNumber = "12345", UnitPrice = 6 },
            new MenuItem { ItemId = 4, Name = "Old Rice", ItemNumber = "111", Deleted = 1 },
            new MenuItem { ItemId = 5, Name = "Gift Card", ItemNumber = "2099999001005", UnitPrice = 10 },
        ]);

        var byName = MiniMartCatalog.Search(items, " rice ");
        var byBarcode = MiniMartCatalog.Search(items, "9556001000011");
        var soldOut = MiniMartCatalog.Search(items, "9556001000028");
        var weighed = MiniMartCatalog.Search(items, "2012345012507");
        var codeNotLabel = MiniMartCatalog.Search(items, "2099999001005");

        Assert.That(byName.Hits.Select(h => h.ItemId), Is.EqualTo(new[] { 1, 2 }));
        Assert.That(byName.ExactBarcodeHit, Is.Null);
        Assert.That(byBarcode.ExactBarcodeHit!.ItemId, Is.EqualTo(1));
        Assert.That(soldOut.ExactBarcodeHit!.Enable, Is.False);
        Assert.That((weighed.WeightHit!.ItemId, weighed.WeightPrice), Is.EqualTo((3, 12.50m)));
        Assert.That((codeNotLabel.ExactBarcodeHit!.ItemId, codeNotLabel.WeightHit), Is.EqualTo((5, (MiniMartHit?)null)));
        Assert.That(MiniMartCatalog.Search(items, "2000000099999").WeightHit, Is.Null);
        Assert.That(MiniMartCatalog.Search(items, "  "), Is.SameAs(MiniMartSearchResult.Empty));
        Assert.That(MiniMartCatalog.IsMartOnly(Branch.ServiceType), Is.False);
    }

    private async Task<MenuItem?> ResourceItemAsync(int itemId) =>
        (await new MenuResourceService(_api, _session).LoadAsync()).Resource.Items.SingleOrDefault(i => i.ResolvedId == itemId);

    [Test]
    public async Task AnItemIsAddedEditedAndDeletedThroughTheItemEndpoints()
    {
        // The form the add/edit dialog posts.
        var added = await _api.PostFormAsync("/Items/add", new Dictionary<string, string>
        {
            ["p_item_id"] = "0", ["p_branch_sn"] = Branch.Sn.ToString(CultureInfo.InvariantCulture), ["p_name"] = "Nasi Lemak",
            ["p_unit_price"] = "8.50", ["p_options"] = "Spicy,Mild", ["p_selections"] = "", ["p_flavors"] = "", ["p_category"] = "Rice",
            ["p_category_id"] = "1", ["p_place_id"] = "3", ["p_description"] = "", ["p_item_number"] = "NL01", ["p_individual"] = "0",
            ["p_visible_online_menu"] = "1", ["p_visible_pos_menu"] = "1", ["p_time_limit_start_hour"] = "", ["p_time_limit_start_min"] = "",
            ["p_time_limit_hour"] = "", ["p_time_limit_min"] = "", ["p_maxAddons"] = "0", ["p_reduce"] = "0", ["p_reduceItems"] = "", ["p_sst"] = "6",
        }, _session.AccessToken);
        Assert.That(added.Status, Is.True, added.Error);
        var itemId = added.Response.GetProperty("item_id").GetInt32();
        var item = (await ResourceItemAsync(itemId))!;
        Assert.That((item.ResolvedName, item.ResolvedPrice, item.CategoryId, item.Options, item.ItemNumber), Is.EqualTo(("Nasi Lemak", 8.5, 1, "Spicy,Mild", "NL01")));

        // The inline save of the menu list.
        item.Name = "Nasi Lemak Special";
        item.UnitPrice = 9.9;
        item.OutOfStock = 1;
        var saved = await _api.PutJsonAsync("/Items/", new() { ["p_item"] = MenuItemPayload.ToJson(item) }, _session.AccessToken);
        Assert.That(saved.Status, Is.True, saved.Error);
        var edited = (await ResourceItemAsync(itemId))!;
        Assert.That((edited.ResolvedName, edited.ResolvedPrice, edited.OutOfStock), Is.EqualTo(("Nasi Lemak Special", 9.9, 1)));

        var deleted = await _api.DeleteJsonAsync("/Items/", new Dictionary<string, string> { ["p_item_id"] = itemId.ToString(CultureInfo.InvariantCulture) }, _session.AccessToken);
        Assert.That(deleted.Status, Is.True, deleted.Error);
        Assert.That((await ResourceItemAsync(itemId))!.Deleted, Is.EqualTo(1));
    }

    [Test]
    public async Task ACategoryIsAddedThenDeleted()
    {
        // The payload of the category editor (p_category, category_id 0 for a new one).
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["category_id"] = 0, ["name"] = "Desserts", ["attr"] = "", ["market"] = "R", ["priority"] = 9,
            ["visible_online_menu"] = 1, ["visible_pos_menu"] = 0,
        }, JsonOptions.Default);
        var added = await _api.PostFormAsync("/Category/add", new Dictionary<string, string> { ["p_category"] = payload }, _session.AccessToken);
        Assert.That(added.Status, Is.True, added.Error);
        var id = added.Response.GetProperty("category_id").GetInt32();
        var categories = (await new MenuResourceService(_api, _session).LoadAsync()).Resource.Categories;
        Assert.That(categories.Single(c => c.ResolvedId == id).Name, Is.EqualTo("Desserts"));
        Assert.That(categories.Single(c => c.ResolvedId == id).VisiblePosMenu, Is.EqualTo(0));

        var deleted = await _api.DeleteJsonAsync("/Category", new Dictionary<string, string> { ["p_sn"] = id.ToString(CultureInfo.InvariantCulture) }, _session.AccessToken);

        Assert.That(deleted.Status, Is.True, deleted.Error);
        Assert.That((await new MenuResourceService(_api, _session).LoadAsync()).Resource.Categories.Select(c => c.ResolvedId), Does.Not.Contain(id));
    }
}
