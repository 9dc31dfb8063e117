using System.Globalization;
using System.Text.Json;
using NUnit.Framework;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using SytaNorUpdate;

namespace PellaVex.Tests;

/// <summary>
/// The main screen's jobs that rest on WPF-free code (its view model is WPF): order totals, the
/// member's prepaid and points, the queue, and the start's update check and session restore.
/// </summary>
[TestFixture]
public sealed class MainScreenTests
{
    private SessionService _session = null!;
    private RestApiService _api = null!;
    private MenuResource _menu = null!;

    [SetUp]
    public async Task SetUp()
    {
        (_session, _api) = await StandIn.SignInAsync();
        _menu = (await new MenuResourceService(_api, _session).LoadAsync()).Resource;
    }

    [Test]
    public void AnOrderBuiltLineByLineGivesTheRightTotalsTaxAndRounding()
    {
        var branch = _session.CurrentBranch!;
        var orders = new OrderService();
        var order = new PosOrder();
        orders.AddItems(order, [orders.CreateOrderItem(_menu.Items.Single(m => m.ResolvedName == "Fried Rice"), branch, 2, false)]);
        var tea = orders.CreateOrderItem(_menu.Items.Single(m => m.ResolvedName == "Iced Tea"), branch, 1, false);
        tea.DisType = "0";
        tea.DisValue = "10";
        orders.AddItems(order, [tea]);
        TableOps.AddDiscount(order, "Membership", 2m, "1");

        // Dine-in (tab 0): 6% SST on the discounted net, 10% service charge. RM 2 is shared
        // 1.75 / 0.25 by line value; the tea also has its own 10% (0.35).
        orders.Recalc(order, branch, SystemOption.CreateDefault(), 0, _menu.Items);

        Assert.That(order.AmountSubtotal, Is.EqualTo(28.50m));
        Assert.That(order.AmountDis, Is.EqualTo(2.35m));
        Assert.That(order.AmountTax, Is.EqualTo(1.57m));
        Assert.That(order.Items.Select(i => i.AmountDue), Is.EqualTo(new[] { 26.98m, 3.36m }));
        Assert.That(order.AmountDue, Is.EqualTo(30.34m));
        Assert.That(OrderCalc.GetRoundedDue(order.AmountDue), Is.EqualTo(30.35m));

        // Takeout (tab 1) carries no service charge unless the option says so.
        orders.Recalc(order, branch, SystemOption.CreateDefault(), 1, _menu.Items);
        Assert.That(order.AmountServiceCharge, Is.EqualTo(0m));
    }

    private async Task<JsonElement> MemberAsync(string barcode)
    {
        var list = await _api.GetAsync("/Customers", _session.AccessToken);
        return list.Response.EnumerateArray().Single(c => c.GetProperty("barcode").GetString() == barcode);
    }

    [Test]
    public async Task PrepaidAndPointsReachTheServer()
    {
        var member = JsonSerializer.Deserialize<PosCustomer>((await MemberAsync("M0001")).GetRawText(), JsonOptions.Default)!;

        // As the main screen sends them after a prepaid payment with a points discount.
        var used = await _api.PostFormAsync("/Customers/prepaid",
        [
            new("p_barcode", member.Barcode),
            new("p_person_id", member.PersonId.ToString(CultureInfo.InvariantCulture)),
            new("p_amount", (-12.5m).ToString(CultureInfo.InvariantCulture)),
            new("p_state", "use"),
        ], _session.AccessToken);
        var earned = await _api.PutFormAsync("/Customers/points",
        [
            new("p_person_id", member.PersonId.ToString(CultureInfo.InvariantCulture)),
            new("p_amount", "10"),
            new("p_reason", "Earn Points"),
            new("p_barcode", member.Barcode),
            new("p_status", "IN"),
            new("p_amount_due", "12.5"),
            new("p_dis_type", "0"),
            new("p_dis_value", "10"),
            new("p_sale_id", "1"),
        ], _session.AccessToken);
        var overdrawn = await _api.PostFormAsync("/Customers/prepaid",
            [new("p_barcode", member.Barcode), new("p_person_id", "0"), new("p_amount", "-100000"), new("p_state", "use")],
            _session.AccessToken);

        Assert.That(used.Status && earned.Status, Is.True, used.Error + earned.Error);
        Assert.That(overdrawn.Status, Is.False);
        var after = JsonSerializer.Deserialize<PosCustomer>((await MemberAsync("M0001")).GetRawText(), JsonOptions.Default)!;
        Assert.That(after.Prepaid, Is.EqualTo(member.Prepaid - 12.5));
        Assert.That(after.Points, Is.EqualTo(member.Points + 10));
    }

    private async Task<List<PosQueueTicket>> QueueAsync()
    {
        var response = await _api.GetAsync("/queue/listWaiting?limit=200", _session.AccessToken);
        Assert.That(response.Status, Is.True, response.Error);
        return JsonSerializer.Deserialize<List<PosQueueTicket>>(response.Response.GetRawText(), JsonOptions.Default)!;
    }

    [Test]
    public async Task TheQueueIsReadAndCallNextMovesIt()
    {
        foreach (var _ in (await QueueAsync()).Where(t => t.Status == "waiting"))
            await _api.PostFormAsync("/queue/callNext", [], _session.AccessToken);
        await _api.PostFormAsync("/queue/add", [new("p_party_size", "4"), new("p_phone", "0123")], _session.AccessToken);
        await _api.PostFormAsync("/queue/add", [new("p_party_size", "2")], _session.AccessToken);
        var before = (await QueueAsync()).Where(t => t.Status == "waiting").ToList();

        var call = await _api.PostFormAsync("/queue/callNext", [], _session.AccessToken);

        Assert.That(before.Select(t => t.PartySize), Is.EqualTo(new[] { 4, 2 }));
        Assert.That(call.Status, Is.True);
        var after = await QueueAsync();
        Assert.That(after.Single(t => t.Sn == before[0].Sn).Status, Is.EqualTo("called"));
        Assert.That(after.Single(t => t.Sn == before[0].Sn).CalledAt, Is.Not.Empty);
        Assert.That(after.Single(t => t.Sn == before[1].Sn).Status, Is.EqualTo("waiting"));
        await _api.PostFormAsync("/queue/callNext", [], _session.AccessToken);
        var none = await _api.PostFormAsync("/queue/callNext", [], _session.AccessToken);
        Assert.That(none.Error, Is.EqualTo("no_waiting"));
    }

    [Test]
    public async Task ARestoredSessionLoadsTheMenuWithItsSavedToken()
    {
        var restored = new SessionService();
        restored.Load();

        var result = await new MenuResourceService(new RestApiService(new HttpClient(), restored), restored).LoadAsync();

        Assert.That(restored.IsAuthenticated, Is.True);
        Assert.That(result.Success, Is.True, result.Error);
        Assert.That(result.Resource.Items, Is.Not.Empty);
    }

    [Test]
    public async Task TheUpdateCheckOffersOnlyANewerServerVersion()
    {
        using var server = new LoopbackFileServer();
        var url = server.BaseUrl + "win/manifest.json";
        var local = AppVersion.Current;
        var state = new UpdateState();

        async Task<bool> OfferedAsync(string serverVersion)
        {
            server.Set("/win/manifest.json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = serverVersion,
                files = new[] { new { path = "PellaVex.dll", size = 1, sha256 = new string('0', 64) } },
            }));
            using var source = new HttpPayloadSource(url);
            var manifest = await source.GetManifestAsync(default);
            // AppUpdateService's decision: never a downgrade, then the policy.
            return VersionCompare.Compare(local, manifest.Version) <= 0 && UpdatePolicy.ShouldAttempt(local, manifest.Version, state, manual: false);
        }

        Assert.That(await OfferedAsync("99.0.0"), Is.True);
        Assert.That(await OfferedAsync(local), Is.False);
        Assert.That(await OfferedAsync("0.0.1"), Is.False);
    }
}
