using System.Text.Json.Nodes;

namespace PosApiServer;

/// <summary>
/// The stand-in's data, in memory. Each area of endpoints keeps its part in a file of its own
/// (StubStore.Area.cs). Access is serialised through <see cref="Gate"/>.
/// </summary>
public sealed partial class StubStore
{
    private readonly HashSet<string> _tokens = new();

    public StubStore(JsonObject seed, string userId, string password)
    {
        Seed = seed;
        UserId = userId;
        Password = password;
        Branch = seed["branch"]?.AsObject() ?? new JsonObject();
        Categories = seed["categories"]?.AsArray() ?? new JsonArray();
        Items = seed["menus"]?.AsArray() ?? new JsonArray();
    }

    public object Gate { get; } = new();
    public JsonObject Seed { get; }
    public string UserId { get; }
    public string Password { get; }
    public JsonObject Branch { get; }
    public JsonArray Categories { get; }
    public JsonArray Items { get; }
    public List<JsonObject> Errors { get; } = new();
    public List<JsonObject> AppVersions { get; } = new();

    public int BranchSn => (int?)Branch["sn"] ?? 0;

    public string IssueToken()
    {
        var token = Guid.NewGuid().ToString("N");
        lock (Gate) _tokens.Add(token);
        return token;
    }

    public bool HasToken(string token)
    {
        lock (Gate) return _tokens.Contains(token);
    }
}
