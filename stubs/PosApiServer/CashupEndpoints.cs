using System.Globalization;
using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// The business day: the app sends each day's cashup (its running totals) whenever they change,
/// and closes the day with a deadline. A later cashup of the same day replaces the earlier one.
/// </summary>
public static class CashupEndpoints
{
    public static void MapCashupEndpoints(this WebApplication app)
    {
        app.MapPut("/Cashup", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var error = ReadCashup(form.Get("p_cashup"), required: true, out var cashup);
            if (error != null)
                return Reply.Fail(error);
            lock (store.Gate)
                store.Cashups[LocalDataJson.Text(cashup!["day"])] = cashup;
            return Reply.Ok();
        });

        app.MapPost("/Cashup/deadline", async (HttpContext context, StubStore store) =>
        {
            if (!Reply.Authorized(context, store))
                return Reply.Fail(Reply.ExpiredToken);
            var form = await Reply.FormAsync(context.Request);
            var day = form.Get("p_day").Trim();
            if (day == "")
                return Reply.Fail("p_day is required");
            if (!LocalDataJson.IsDay(day))
                return Reply.Fail("p_day must be yyyy-MM-dd");
            lock (store.Gate)
                store.ClosedDays[day] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Reply.Ok();
        });
    }

    /// <summary>
    /// Reads a PosCashup from a form field; its "day" is what identifies it, so a cashup without a
    /// valid day is refused. Returns the error, or null with the cashup (null when blank and not
    /// required).
    /// </summary>
    public static string? ReadCashup(string text, bool required, out JsonObject? cashup)
    {
        cashup = null;
        if (!LocalDataJson.TryParse(text, out var node))
            return "p_cashup is not valid JSON";
        if (node == null)
            return required ? "p_cashup is required" : null;
        if (node is not JsonObject obj)
            return "p_cashup must be a cashup object";
        if (!LocalDataJson.IsDay(LocalDataJson.Text(obj["day"])))
            return "the cashup's day must be yyyy-MM-dd";
        cashup = obj;
        return null;
    }
}
