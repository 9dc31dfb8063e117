using System.Globalization;

namespace PosApiServer;

/// <summary>The branch's SST settings and its billing warning.</summary>
public static class BranchEndpoints
{
    public static void MapBranchEndpoints(this WebApplication app)
    {
        // The only form the app sends without the p_ prefix: sst and sstId.
        app.MapPost("/Branch/saveSst", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!int.TryParse(form.Get("sst"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sst) || sst < 0)
                return Reply.Fail("sst must be a whole number");
            store.SaveSst(sst, form.Get("sstId"));
            return Reply.Ok();
        });

        app.MapGet("/Branch/billingWarning", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(store.Billing.DeepClone());
        });
    }
}
