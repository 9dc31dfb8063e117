using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Stand-in for the vendor's REST backend (not the vendor's code): a small server that keeps its
/// data in memory, seeded from seed.json, and does the work of each endpoint the app calls. Every
/// reply is {status, error, response, totalRows}; paths match without regard to case. Sign-in is a
/// plain stand-in: one account from appsettings.json.
/// </summary>
public static class StubApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var seedPath = Path.Combine(AppContext.BaseDirectory, builder.Configuration["Seed"] ?? "seed.json");
        var store = new StubStore(
            JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject(),
            builder.Configuration["Account:UserId"] ?? "",
            builder.Configuration["Account:Password"] ?? "");
        builder.Services.AddSingleton(store);

        var app = builder.Build();
        app.MapAuthEndpoints();
        app.MapSaleEndpoints();
        app.MapCashupEndpoints();
        app.MapLocalDataEndpoints();
        app.MapQueueEndpoints();
        app.MapStaffEndpoints();
        app.MapReservationEndpoints();
        app.MapBranchEndpoints();
        app.MapOnlineOrderEndpoints();
        app.MapMenuEndpoints();
        app.MapCustomerEndpoints();
        return app;
    }
}
