using System.Text.Json;
using NUnit.Framework;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.ViewModels;

namespace PellaVex.Tests;

/// <summary>
/// Registering a member customer from MORE, through CustomerAddViewModel against the stand-in, and
/// finding it again the way the main screen loads and searches customers.
/// </summary>
[TestFixture]
public sealed class CustomerAddTests
{
    private SessionService _session = null!;
    private RestApiService _api = null!;

    [SetUp]
    public async Task SetUp() => (_session, _api) = await StandIn.SignInAsync();

    private static string Unique() => Guid.NewGuid().ToString("N")[..13];

    private async Task<List<PosCustomer>> LoadCustomersAsync()
    {
        var response = await _api.GetAsync("/Customers", _session.AccessToken);
        Assert.That(response.Status, Is.True, response.Error);
        return JsonSerializer.Deserialize<List<PosCustomer>>(response.Response.GetRawText(), JsonOptions.Default) ?? [];
    }

    [Test]
    public async Task RegisteredCustomerIsListedAndFoundByTheMemberSearch()
    {
        var barcode = Unique();
        var vm = new CustomerAddViewModel(_api, _session.AccessToken)
        {
            FirstName = " Aminah ",
            PhoneNumber = "012" + barcode[..7],
            Barcode = barcode,
        };
        bool? closed = null;
        vm.RequestClose += accepted => closed = accepted;

        Assert.That(await vm.SaveAsync(), Is.True, vm.Status);

        Assert.That(closed, Is.True);
        var found = MemberSearch.Filter(await LoadCustomersAsync(), barcode);
        Assert.That(found, Has.Count.EqualTo(1));
        Assert.That(found[0].FirstName, Is.EqualTo("Aminah"));
        Assert.That(found[0].PhoneNumber, Is.EqualTo(vm.PhoneNumber));
        Assert.That(found[0].PersonId, Is.GreaterThan(0));
        Assert.That(MemberSearch.AutoSelect(found, barcode), Is.SameAs(found[0]));
    }

    [Test]
    public async Task RefusedRegistrationKeepsTheFormOpenWithTheReason()
    {
        var barcode = Unique();
        var first = new CustomerAddViewModel(_api, _session.AccessToken) { FirstName = "Lim", PhoneNumber = "0111", Barcode = barcode };
        Assert.That(await first.SaveAsync(), Is.True, first.Status);
        var count = (await LoadCustomersAsync()).Count;

        var blank = new CustomerAddViewModel(_api, _session.AccessToken) { FirstName = "  ", PhoneNumber = "0112" };
        var duplicate = new CustomerAddViewModel(_api, _session.AccessToken) { FirstName = "Tan", PhoneNumber = "0113", Barcode = barcode };
        var closed = false;
        blank.RequestClose += _ => closed = true;
        duplicate.RequestClose += _ => closed = true;

        Assert.That(await blank.SaveAsync(), Is.False);
        Assert.That(blank.Status, Is.EqualTo("Enter the name and phone number."));
        Assert.That(await duplicate.SaveAsync(), Is.False);
        Assert.That(duplicate.Status, Is.EqualTo("barcode already registered"));
        Assert.That(duplicate.SaveCommand.CanExecute(null), Is.True, "a refused save must allow another try");
        Assert.That(closed, Is.False);
        Assert.That((await LoadCustomersAsync()).Count, Is.EqualTo(count));
    }
}
