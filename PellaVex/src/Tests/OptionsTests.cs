using System.Reflection;
using System.Text.Json;
using NUnit.Framework;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;

namespace PellaVex.Tests;

/// <summary>
/// System options, the SST and billing calls behind the main screen, the shipped UI texts and
/// the setup password, through the app's own WPF-free code and the stand-in on loopback.
/// </summary>
[TestFixture]
public sealed class OptionsTests
{
    /// <summary>The form MainPosViewModel.SaveBranchSstAsync posts.</summary>
    private static Task<ApiResponse> SaveSstAsync(RestApiService api, SessionService session, int sst, string sstId) =>
        api.PostFormAsync("/Branch/saveSst", new Dictionary<string, string>
        {
            ["sst"] = sst.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["sstId"] = sstId,
        }, session.AccessToken);

    [Test]
    public async Task SavedSstComesBackWithTheBranchAtTheNextSignIn()
    {
        var (session, api) = await StandIn.SignInAsync();
        var before = session.CurrentBranch!;
        try
        {
            var res = await SaveSstAsync(api, session, 8, "W10-1808-32000123");
            Assert.That(res.Status, Is.True, res.Error);

            var (again, _) = await StandIn.SignInAsync();
            Assert.That(again.CurrentBranch!.Sst, Is.EqualTo(8));
            Assert.That(again.CurrentBranch.SstId, Is.EqualTo("W10-1808-32000123"));
        }
        finally
        {
            // Other tests compute tax from the seeded branch.
            await SaveSstAsync(api, session, (int)before.Sst, before.SstId);
        }
    }

    /// <summary>
    /// The GET BillingWarningService makes (the service itself runs on WPF timers): the branch
    /// starts unpaid, and once paid the warning flag clears.
    /// </summary>
    [Test]
    public async Task BillingWarningFollowsTheBranchsInvoices()
    {
        var (session, api) = await StandIn.SignInAsync();
        try
        {
            var unpaid = await api.GetAsync("/Branch/billingWarning", session.AccessToken);
            Assert.That(unpaid.Status, Is.True, unpaid.Error);
            Assert.That(unpaid.Response.GetProperty("overdue_warning").GetBoolean(), Is.True);
            Assert.That(unpaid.Response.GetProperty("total_outstanding_count").GetInt32(), Is.EqualTo(2));
            Assert.That(unpaid.Response.GetProperty("invoice_url").GetString(), Is.Not.Empty);

            StandIn.Store.SetBilling(false, 0, "");
            var paid = await api.GetAsync("/Branch/billingWarning", session.AccessToken);
            Assert.That(paid.Status, Is.True, paid.Error);
            Assert.That(paid.Response.GetProperty("overdue_warning").GetBoolean(), Is.False);
        }
        finally
        {
            StandIn.Store.SetBilling(true, 2, "https://billing.example/invoices");
        }
    }

    [TestCase("en", "COMMON.cancel", "Cancel")]
    [TestCase("ko", "COMMON.cancel", "취소")]
    [TestCase("cn", "COMMON.cancel", "取消")]
    [TestCase("ko", "HOME.dual-screen", "듀얼 화면")]
    [TestCase("cn", "PRINTER_HEALTH.continue", "继续")]
    [TestCase("xx", "COMMON.takeout", "Takeout")]
    [TestCase("ko", "extra.payroll", "급여")]
    public void UiTextGivesTheLanguagesText(string lang, string key, string expected) =>
        Assert.That(UiText.T(lang, key), Is.EqualTo(expected));

    [TestCase("en", "COMMON.no-such-key")]
    [TestCase("ko", "NOPE.cancel")]
    [TestCase("cn", "HOME.no-such-key")]
    public void UiTextGivesTheKeyItselfWhenMissing(string lang, string key) =>
        Assert.That(UiText.T(lang, key), Is.EqualTo(key));

    /// <summary>A key missing from one file would show raw in that language only.</summary>
    [Test]
    public void EveryLanguageFileHoldsTheSameKeys()
    {
        static SortedSet<string> Keys(string lang)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "i18n", lang + ".json");
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var keys = new SortedSet<string>();
            foreach (var group in doc.RootElement.EnumerateObject())
            foreach (var entry in group.Value.EnumerateObject())
                keys.Add(group.Name + "." + entry.Name);
            return keys;
        }

        var en = Keys("en");
        Assert.That(Keys("ko"), Is.EquivalentTo(en));
        Assert.That(Keys("cn"), Is.EquivalentTo(en));
    }

    [Test]
    public void SavingALanguageSwitchesTheTextsAndIsReadBackAtStart()
    {
        var original = UiText.CurrentLang;
        var raised = new List<string>();
        void OnChanged(string lang) => raised.Add(lang);
        UiText.LanguageChanged += OnChanged;
        try
        {
            UiText.SaveLang(original == "cn" ? "ko" : "cn");
            UiText.SaveLang("cn");
            Assert.That(UiText.Tr("COMMON.cancel"), Is.EqualTo("取消"));
            Assert.That(UiText.LoadSavedLang(), Is.EqualTo("cn"));
            Assert.That(raised.Last(), Is.EqualTo("cn"));

            UiText.SaveLang("de");
            Assert.That(UiText.CurrentLang, Is.EqualTo("en"));
            Assert.That(UiText.LoadSavedLang(), Is.EqualTo("en"));
        }
        finally
        {
            UiText.LanguageChanged -= OnChanged;
            UiText.SaveLang(original);
        }
    }

    /// <summary>
    /// The options window edits a clone and copies it back on OK: both must carry every field,
    /// sub-objects included, and share no list with the source.
    /// </summary>
    [Test]
    public void CloneAndCopyKeepEveryOptionField()
    {
        var source = new SystemOption();
        var props = typeof(SystemOption).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
        foreach (var p in props)
            p.SetValue(source, ChangedValue(p, p.GetValue(source)));

        var clone = SystemOption.CloneOf(source);
        var copy = new SystemOption();
        copy.CopyFrom(clone);

        foreach (var p in props)
        {
            var expected = JsonSerializer.Serialize(p.GetValue(source), JsonOptions.Default);
            Assert.That(JsonSerializer.Serialize(p.GetValue(clone), JsonOptions.Default), Is.EqualTo(expected), "clone " + p.Name);
            Assert.That(JsonSerializer.Serialize(p.GetValue(copy), JsonOptions.Default), Is.EqualTo(expected), "copy " + p.Name);
        }
        clone.HolidayDates.Add("2025-12-25");
        clone.SupplierInfo.Tin = "changed";
        Assert.That(copy.HolidayDates, Has.Count.EqualTo(1));
        Assert.That(copy.SupplierInfo.Tin, Is.EqualTo("T-1"));
    }

    /// <summary>A value unlike the default for each field; a new field type fails here until added.</summary>
    private static object? ChangedValue(PropertyInfo p, object? current) => current switch
    {
        bool b => !b,
        int i => i + 7,
        double d => d + 0.25,
        string => "v-" + p.Name,
        List<string> => new List<string> { "2025-01-01" },
        List<TableOrderCallRequest> => new List<TableOrderCallRequest> { new() { Code = "BILL", LabelEn = "Bill please" } },
        EinvoiceSupplier => new EinvoiceSupplier { Tin = "T-1", Name = "Demo Sdn Bhd" },
        null when p.PropertyType == typeof(bool?) => true,
        null when p.PropertyType == typeof(string) => "v-" + p.Name,
        null when p.PropertyType == typeof(OrderSlipByZoneSetting) =>
            new OrderSlipByZoneSetting { Enabled = true, Map = { ["1"] = OrderSlipZone.Extra } },
        _ => throw new AssertionException($"No test value for {p.Name} ({p.PropertyType.Name})"),
    };

    [Test]
    public void SetupPasswordIsTheDateOfTheDayAnd77()
    {
        Assert.That(SetupGate.Password(new DateTime(2025, 1, 1)), Is.EqualTo("010177"));
        Assert.That(SetupGate.Password(new DateTime(2025, 12, 7, 23, 59, 0)), Is.EqualTo("120777"));
        Assert.That(SetupGate.Matches(" 120777 ", new DateTime(2025, 12, 7)), Is.True);
        Assert.That(SetupGate.Matches("120777", new DateTime(2025, 12, 8)), Is.False);
        Assert.That(SetupGate.Matches(null, new DateTime(2025, 12, 7)), Is.False);
        Assert.That(SetupGate.Matches(SetupGate.Password(DateTime.Now)), Is.True);
    }
}
