using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// Menu maintenance from the POS: items added or edited in full (/Items/add), edited inline
/// (PUT /Items), deleted (marked "deleted", as the app marks its own copy), given a picture
/// (/Items/upload); categories added or edited and deleted. They change the store's Items and
/// Categories, so /Main/resource shows the changes.
/// </summary>
public static class MenuEndpoints
{
    public static void MapMenuEndpoints(this WebApplication app)
    {
        app.MapPost("/Items/add", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var name = form.Get("p_name").Trim();
            if (name == "")
                return Reply.Fail("p_name is required");
            if (!decimal.TryParse(form.Get("p_unit_price"), NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
                return Reply.Fail("p_unit_price must be a number");
            var itemId = Number(form.Get("p_item_id"));
            var categoryId = Number(form.Get("p_category_id"));
            lock (store.Gate)
            {
                if (Find(store.Categories, "category_id", categoryId) == null)
                    return Reply.Fail("Unknown category");
                var item = itemId == 0 ? null : Find(store.Items, "item_id", itemId);
                if (itemId != 0 && item == null)
                    return Reply.Fail("Unknown item");
                if (item == null)
                {
                    itemId = store.Items.Select(i => Id(i!.AsObject(), "item_id")).DefaultIfEmpty(0).Max() + 1;
                    item = new JsonObject { ["item_id"] = itemId, ["deleted"] = 0, ["outof_stock"] = 0, ["priority"] = 0 };
                    store.Items.Add(item);
                }

                item["name"] = name;
                item["unit_price"] = price;
                item["category_id"] = categoryId;
                item["sst"] = decimal.TryParse(form.Get("p_sst"), NumberStyles.Number, CultureInfo.InvariantCulture, out var sst) ? sst : 0m;
                foreach (var (field, key) in new[] { ("p_options", "options"), ("p_selections", "selections"), ("p_flavors", "flavors"),
                             ("p_description", "description"), ("p_item_number", "item_number"), ("p_reduceItems", "reduceItems") })
                    item[key] = form.Get(field);
                foreach (var (field, key) in new[] { ("p_place_id", "place_id"), ("p_individual", "individual"),
                             ("p_visible_online_menu", "visible_online_menu"), ("p_visible_pos_menu", "visible_pos_menu"),
                             ("p_maxAddons", "maxAddons"), ("p_reduce", "reduce") })
                    item[key] = Number(form.Get(field));
                return Reply.Ok(new JsonObject { ["item_id"] = itemId });
            }
        });

        app.MapPut("/Items", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var body = await Reply.JsonBodyAsync(context.Request);
            if (!LocalDataJson.TryParse(LocalDataJson.Text(body["p_item"]), out var node) || node is not JsonObject sent)
                return Reply.Fail("p_item must be an item object");
            lock (store.Gate)
            {
                var item = Find(store.Items, "item_id", Id(sent, "item_id"));
                if (item == null)
                    return Reply.Fail("Unknown item");
                // The app's computed values (ResolvedId, ...) have no wire name and arrive in
                // PascalCase; they are not item fields.
                foreach (var (key, value) in sent.Where(p => !char.IsUpper(p.Key[0])).ToList())
                    item[key] = value?.DeepClone();
                return Reply.Ok();
            }
        });

        app.MapDelete("/Items", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var itemId = Number(LocalDataJson.Text((await Reply.JsonBodyAsync(context.Request))["p_item_id"]));
            lock (store.Gate)
            {
                var item = Find(store.Items, "item_id", itemId);
                if (item == null)
                    return Reply.Fail("Unknown item");
                item["deleted"] = 1;
                return Reply.Ok();
            }
        });

        // The picture is kept by name on the item; the reply is the stored file name.
        app.MapPost("/Items/upload", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            if (!context.Request.HasFormContentType)
                return Reply.Fail("A multipart form is required");
            var form = await context.Request.ReadFormAsync();
            var image = form.Files.GetFile("image");
            var ext = Path.GetExtension(image?.FileName ?? "").ToLowerInvariant();
            if (image == null || image.Length == 0 || ext is not (".png" or ".jpg" or ".jpeg"))
                return Reply.Fail("image must be a png or jpg file");
            var itemId = Number(form["item_sn"].ToString());
            lock (store.Gate)
            {
                var item = Find(store.Items, "item_id", itemId);
                if (item == null)
                    return Reply.Fail("Unknown item");
                var fileName = $"{itemId}_{Guid.NewGuid():N}{ext}";
                item["image"] = fileName;
                item["pic_filename"] = fileName;
                return Reply.Ok(fileName);
            }
        });

        app.MapPost("/Category/add", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            if (!LocalDataJson.TryParse(form.Get("p_category"), out var node) || node is not JsonObject sent)
                return Reply.Fail("p_category must be a category object");
            if (string.IsNullOrWhiteSpace(LocalDataJson.Text(sent["name"])))
                return Reply.Fail("The category needs a name");
            var categoryId = Id(sent, "category_id");
            lock (store.Gate)
            {
                var category = categoryId == 0 ? null : Find(store.Categories, "category_id", categoryId);
                if (categoryId != 0 && category == null)
                    return Reply.Fail("Unknown category");
                if (category == null)
                {
                    categoryId = store.Categories.Select(c => Id(c!.AsObject(), "category_id")).DefaultIfEmpty(0).Max() + 1;
                    category = new JsonObject();
                    store.Categories.Add(category);
                }
                foreach (var (key, value) in sent.ToList())
                    category[key] = value?.DeepClone();
                category["category_id"] = categoryId;
                return Reply.Ok(new JsonObject { ["category_id"] = categoryId });
            }
        });

        app.MapDelete("/Category", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var categoryId = Number(LocalDataJson.Text((await Reply.JsonBodyAsync(context.Request))["p_sn"]));
            lock (store.Gate)
            {
                var category = Find(store.Categories, "category_id", categoryId);
                if (category == null)
                    return Reply.Fail("Unknown category");
                store.Categories.Remove(category);
                return Reply.Ok();
            }
        });
    }

    /// <summary>The row's id under its own key, else under "id" (the v2 feed's name).</summary>
    private static int Id(JsonObject row, string key) =>
        LocalDataJson.Int(row[key]) is var id and not 0 ? id : LocalDataJson.Int(row["id"]);

    private static JsonObject? Find(JsonArray rows, string key, int id) =>
        id == 0 ? null : rows.OfType<JsonObject>().FirstOrDefault(row => Id(row, key) == id);

    private static int Number(string text) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
