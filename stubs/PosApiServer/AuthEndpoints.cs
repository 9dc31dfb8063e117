using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>Sign-in, the menu resource, error reports and the app version report.</summary>
public static class AuthEndpoints
{
    public static void MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("/Auth/login", async (HttpRequest request, StubStore store) =>
        {
            var form = await Reply.FormAsync(request);
            if (form.Get("p_userid") != store.UserId || form.Get("p_userpw") != store.Password)
                return Reply.Fail("Invalid ID or password");
            JsonObject branch;
            lock (store.Gate)
                branch = store.Branch.DeepClone().AsObject();
            branch["accessToken"] = store.IssueToken();
            return Reply.Ok(branch);
        });

        app.MapGet("/Main/resource", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
            {
                return Reply.Ok(new JsonObject
                {
                    ["categories"] = store.Categories.DeepClone(),
                    ["menus"] = store.Items.DeepClone(),
                    ["lastSequenceSale"] = store.LastSequenceSale(),
                });
            }
        });

        app.MapPost("/Errors", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var row = new JsonObject
            {
                ["branch_sn"] = form.Get("p_branch_sn"),
                ["error"] = form.Get("p_error"),
                ["sender"] = form.Get("p_sender"),
                ["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            lock (store.Gate) store.Errors.Add(row);
            return Reply.Ok();
        });

        app.MapGet("/Errors", (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            lock (store.Gate)
                return Reply.Ok(new JsonArray(store.Errors.Select(e => e.DeepClone()).ToArray()), store.Errors.Count);
        });

        app.MapPost("/Config/app_version", async (HttpRequest request, StubStore store) =>
        {
            var form = await Reply.FormAsync(request);
            if (form.Get("p_version") == "")
                return Reply.Fail("p_version is required");
            lock (store.Gate)
                store.AppVersions.Add(new JsonObject
                {
                    ["app"] = form.Get("p_app"),
                    ["version"] = form.Get("p_version"),
                    ["build"] = form.Get("p_build"),
                    ["branch_sn"] = form.Get("p_branch_sn"),
                });
            return Reply.Ok();
        });
    }
}
