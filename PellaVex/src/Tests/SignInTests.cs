using System.Text.Json;
using NUnit.Framework;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Tests;

/// <summary>
/// Sign-in and the menu load, through RestApiService against the stand-in server, as App joins
/// them.
/// </summary>
[TestFixture]
public sealed class SignInTests
{
    private SessionService _session = null!;
    private AuthService _auth = null!;

    [SetUp]
    public void SetUp()
    {
        StandIn.Start();
        _session = new SessionService();
        _session.Clear();
        _auth = new AuthService(new RestApiService(new HttpClient(), _session), _session, new DeviceIdService());
    }

    [Test]
    public async Task LoginSavesTheSessionWithTokenAndBranch()
    {
        var result = await _auth.LoginAsync(StandIn.UserId, StandIn.Password);

        Assert.That(result.Success, Is.True, result.Error);
        Assert.That(_session.IsAuthenticated, Is.True);
        Assert.That(_session.AccessToken, Is.Not.Empty);
        var restored = new SessionService();
        restored.Load();
        Assert.That(restored.CurrentBranch!.Sn, Is.EqualTo(101));
        Assert.That(restored.CurrentBranch.Name, Is.EqualTo("Demo Kitchen"));
        Assert.That(restored.AccessToken, Is.EqualTo(_session.AccessToken));
    }

    [Test]
    public async Task WrongPasswordGivesTheServersErrorAndNoSession()
    {
        var result = await _auth.LoginAsync(StandIn.UserId, "wrong");

        Assert.That(result.Success, Is.False);
        Assert.That(result.Error, Is.EqualTo("Invalid ID or password"));
        Assert.That(_session.IsAuthenticated, Is.False);
    }

    [Test]
    public async Task MenuLoadReturnsTheServersCategoriesAndItems()
    {
        await _auth.LoginAsync(StandIn.UserId, StandIn.Password);

        var result = await new MenuResourceService(_auth.Api, _session).LoadAsync();

        Assert.That(result.Success, Is.True, result.Error);
        Assert.That(result.Resource.Categories.Select(c => c.Name), Is.EqualTo(new[] { "Rice", "Drinks" }));
        Assert.That(result.Resource.Items.Select(i => i.Name), Does.Contain("Chicken Rice"));
        Assert.That(result.Resource.Items.Single(i => i.Name == "Chicken Rice").UnitPrice, Is.EqualTo(10.9));
    }

    [Test]
    public async Task ExpiredTokenEndsTheSession()
    {
        _session.Save(new Branch { Sn = 101, AccessToken = "not-issued" });
        var expired = 0;
        _session.SessionExpired += () => expired++;

        var result = await new MenuResourceService(_auth.Api, _session).LoadAsync();

        Assert.That(result.Success, Is.False);
        Assert.That(result.Error, Is.EqualTo(ApiConstants.ExpiredTokenMessage));
        Assert.That(expired, Is.EqualTo(1));
        Assert.That(_session.IsAuthenticated, Is.False);
    }

    [Test]
    public async Task AnUnreachableServerIsAFailedReplyNotAnException()
    {
        var previous = Environment.GetEnvironmentVariable(RestApiService.ApiUrlVariable);
        Environment.SetEnvironmentVariable(RestApiService.ApiUrlVariable, "http://127.0.0.1:1");
        try
        {
            var result = await _auth.LoginAsync(StandIn.UserId, StandIn.Password);
            Assert.That(result.Success, Is.False);
            Assert.That(result.Error, Is.Not.Empty);
        }
        finally
        {
            Environment.SetEnvironmentVariable(RestApiService.ApiUrlVariable, previous);
        }
    }
}

/// <summary>The lenient JSON readers the models rest on, and the command wrapper.</summary>
[TestFixture]
public sealed class PlumbingTests
{
    private sealed class Sample
    {
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleIntConverter))] public int I { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleDoubleConverter))] public double D { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleBoolConverter))] public bool B { get; set; }
    }

    [TestCase("""{"I":"4","D":"2.50","B":"1"}""", 4, 2.5, true)]
    [TestCase("""{"I":"","D":"","B":""}""", 0, 0.0, false)]
    [TestCase("""{"I":null,"D":null,"B":null}""", 0, 0.0, false)]
    [TestCase("""{"I":true,"D":false,"B":2}""", 1, 0.0, true)]
    [TestCase("""{"I":7.9,"D":"x","B":"yes"}""", 7, 0.0, true)]
    [TestCase("""{"I":{"a":1},"D":[1],"B":0}""", 0, 0.0, false)]
    public void FlexibleConvertersReadOddInput(string json, int i, double d, bool b)
    {
        var sample = JsonSerializer.Deserialize<Sample>(json, JsonOptions.Default)!;

        Assert.That((sample.I, sample.D, sample.B), Is.EqualTo((i, d, b)));
    }

    [Test]
    public void FlexibleConvertersWriteRealNumbersAndBools()
    {
        var json = JsonSerializer.Serialize(new Sample { I = 3, D = double.NaN, B = true }, JsonOptions.Default);

        Assert.That(json, Is.EqualTo("""{"I":3,"D":0,"B":true}"""));
    }

    [Test]
    public void SystemOptionRoundTripsThroughJsonOptions()
    {
        var options = SystemOption.CreateDefault();
        options.UsePreOrder = !options.UsePreOrder;
        options.UseTable = !options.UseTable;
        var json = JsonSerializer.Serialize(options, JsonOptions.Default);

        var back = JsonSerializer.Deserialize<SystemOption>(json, JsonOptions.Default)!;

        Assert.That(JsonSerializer.Serialize(back, JsonOptions.Default), Is.EqualTo(json));
        Assert.That(back.UsePreOrder, Is.EqualTo(options.UsePreOrder));
    }

    [Test]
    public void AFailingAsyncCommandDoesNotCrashTheCaller()
    {
        var ran = false;
        var command = new RelayCommand(async () =>
        {
            ran = true;
            await Task.Yield();
            throw new InvalidOperationException("boom");
        });

        Assert.DoesNotThrow(() => command.Execute(null));
        Assert.That(ran, Is.True);
    }
}
