using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PosApiServer;

namespace PellaVex.Tests;

/// <summary>
/// The stand-in REST server, started once per run on 127.0.0.1 and a free port; the app's code
/// finds it through PELLAVEX_API_URL, as a user would point it there.
/// </summary>
public static class StandIn
{
    public const string UserId = "demo";
    public const string Password = "demo1234";

    private static readonly Lazy<WebApplication> App = new(() =>
    {
        var app = StubApp.Create(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable(PellaVex.Services.RestApiService.ApiUrlVariable, app.Urls.First());
        return app;
    });

    public static string Url => App.Value.Urls.First();

    public static void Start() => _ = App.Value;

    /// <summary>The stand-in's data, for a test that sets up a state the app only reads.</summary>
    public static StubStore Store => App.Value.Services.GetRequiredService<StubStore>();

    /// <summary>Signs in as the stand-in's account, as the login screen does.</summary>
    public static async Task<(PellaVex.Services.SessionService Session, PellaVex.Services.RestApiService Api)> SignInAsync()
    {
        Start();
        var session = new PellaVex.Services.SessionService();
        var api = new PellaVex.Services.RestApiService(new HttpClient(), session);
        var result = await new PellaVex.Services.AuthService(api, session, new PellaVex.Services.DeviceIdService()).LoginAsync(UserId, Password);
        NUnit.Framework.Assert.That(result.Success, NUnit.Framework.Is.True, result.Error);
        return (session, api);
    }

    public static void Stop()
    {
        if (App.IsValueCreated)
            App.Value.StopAsync().GetAwaiter().GetResult();
    }
}
