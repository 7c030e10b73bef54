// Stand-in for the vr-tecture web service, which can't be had here: the endpoints the plug-in calls,
// with in-memory state and the one account and small catalogue of data.json. GET /link?code=… is the
// sign-in stand-in: opening it approves that link for the account.
// Start: dotnet run --project stubs/vr-tecture -- --urls http://127.0.0.1:5080 [--expires 600] [--interval 3]
using System.Security.Cryptography;
using System.Text.Json.Nodes;

// Serves sign-in, catalogue, model upload and publish from in-memory state that is lost on
// restart. POST /api/link makes a device id and a short code, GET /link approves that code, and
// the next poll on the device (no sooner than the interval) gives a bearer token. Signout, tours,
// models and publish check that token. An upload keeps only the GLB's name and size, and publish
// files that record under a tour, space and style.
var builder = WebApplication.CreateBuilder(args);
// The 40 MB rule below answers "size" itself, so Kestrel's own body limit is lifted.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
var app = builder.Build();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
double expires = app.Configuration.GetValue("expires", 600.0), interval = app.Configuration.GetValue("interval", 3.0);
var links = new Dictionary<string, Link>(); // by device
var tokens = new HashSet<string>();
var models = new Dictionary<string, JsonObject>();
var tours = new JsonArray();
var gate = new object();

string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
IResult Ok(JsonObject answer) { answer["ok"] = true; return Results.Json(answer); }
IResult Fail(string code, int status) => Results.Json(new JsonObject { ["ok"] = false, ["code"] = code }, statusCode: status);
bool Signed(HttpRequest r) { string h = r.Headers.Authorization.ToString(); return h.StartsWith("Bearer ") && tokens.Contains(h.Substring(7)); }
string Site(HttpRequest r) => r.Scheme + "://" + r.Host;
JsonObject Part(JsonObject o, params string[] keys) => new JsonObject(keys.Select(k => KeyValuePair.Create(k, o[k]?.DeepClone())));
// An id finds an entry of the list; "+" adds one named by its title, or numbered when the title is empty.
JsonObject? Target(JsonArray list, string? id, string? title, string word, JsonObject fields)
{
    if (id != "+") return list.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id);
    fields["id"] = NewId(4);
    fields["title"] = string.IsNullOrWhiteSpace(title) ? word + " " + (list.Count + 1) : title;
    list.Add(fields);
    return fields;
}

app.MapPost("/api/link", (HttpRequest r) =>
{
    var link = new Link { Device = NewId(16), Code = NewId(3).ToUpperInvariant(), Expires = DateTime.UtcNow.AddSeconds(expires), LastPoll = DateTime.UtcNow };
    lock (gate) links[link.Device] = link;
    return Ok(new JsonObject { ["device"] = link.Device, ["code"] = link.Code, ["url"] = Site(r) + "/link?code=" + link.Code, ["expires"] = expires, ["interval"] = interval });
});

app.MapGet("/link", (string code) =>
{
    lock (gate)
    {
        var link = links.Values.FirstOrDefault(l => l.Code == code && l.Expires > DateTime.UtcNow);
        if (link == null) return Fail("link_expired", 404);
        link.Approved = true;
        return Ok(new JsonObject { ["approved"] = code });
    }
});

app.MapPost("/api/link/poll", (JsonObject body) =>
{
    lock (gate)
    {
        Link? link;
        if (!links.TryGetValue((string?)body["device"] ?? "", out link) || link.Expires <= DateTime.UtcNow) return Fail("link_expired", 400);
        bool early = DateTime.UtcNow - link.LastPoll < TimeSpan.FromSeconds(interval);
        link.LastPoll = DateTime.UtcNow;
        if (early) return Fail("slow_down", 429);
        if (!link.Approved) return Ok(new JsonObject());
        links.Remove(link.Device);
        string token = NewId(24);
        tokens.Add(token);
        return Ok(new JsonObject { ["token"] = token, ["account"] = data["account"]!.DeepClone() });
    }
});

app.MapPost("/api/signout", (HttpRequest r) =>
{
    lock (gate)
    {
        if (!Signed(r)) return Fail("unauthorized", 401);
        tokens.Remove(r.Headers.Authorization.ToString().Substring(7));
        return Ok(new JsonObject());
    }
});

app.MapGet("/api/catalog", () => Ok(new JsonObject { ["materials"] = data["catalog"]!.DeepClone() }));

app.MapGet("/api/tours", (HttpRequest r) =>
{
    lock (gate) return Signed(r) ? Ok(new JsonObject { ["tours"] = tours.DeepClone() }) : Fail("unauthorized", 401);
});

app.MapPost("/api/models", async (HttpRequest r, string? name) =>
{
    if (!Signed(r)) return Fail("unauthorized", 401);
    var body = new MemoryStream();
    await r.Body.CopyToAsync(body);
    byte[] glb = body.ToArray();
    if (glb.Length > 41943040) return Fail("size", 413);
    // A GLB 2.0 starts with "glTF", version 2 and its own length.
    if (glb.Length < 12 || BitConverter.ToUInt32(glb, 0) != 0x46546C67 || BitConverter.ToUInt32(glb, 4) != 2 || BitConverter.ToUInt32(glb, 8) != glb.Length)
        return Fail("model", 400);
    string id = NewId(8);
    lock (gate) models[id] = new JsonObject { ["name"] = name ?? "model.glb", ["size"] = glb.Length };
    return Ok(new JsonObject { ["model"] = id });
});

app.MapPost("/api/publish", (HttpRequest r, JsonObject body) =>
{
    lock (gate)
    {
        if (!Signed(r)) return Fail("unauthorized", 401);
        JsonObject? model;
        if (!models.TryGetValue((string?)body["model"] ?? "", out model)) return Fail("not_found", 404);
        var tour = Target(tours, (string?)body["tour"], (string?)body["title"], "Tour", new JsonObject { ["spaces"] = new JsonArray() });
        if (tour == null) return Fail("not_found", 404);
        tour["share"] = Site(r) + "/t/" + tour["id"];
        var space = Target(tour["spaces"]!.AsArray(), (string?)body["space"], (string?)body["spaceTitle"], "Space", new JsonObject { ["styles"] = new JsonArray() });
        if (space == null) return Fail("not_found", 404);
        var style = Target(space["styles"]!.AsArray(), (string?)body["style"], (string?)body["styleTitle"], "Style", new JsonObject());
        if (style == null) return Fail("not_found", 404);
        style["model"] = model.DeepClone();
        foreach (var part in Part(body, "finishes", "start", "stops")) style[part.Key] = part.Value?.DeepClone();
        return Ok(new JsonObject { ["tour"] = Part(tour, "id", "title", "share"), ["space"] = Part(space, "id"), ["style"] = Part(style, "id") });
    }
});

app.MapGet("/t/{id}", (string id) =>
{
    lock (gate)
    {
        var tour = tours.OfType<JsonObject>().FirstOrDefault(t => (string?)t["id"] == id);
        return tour == null ? Fail("not_found", 404) : Ok(new JsonObject { ["tour"] = tour.DeepClone() });
    }
});

app.Run();

class Link
{
    public string Device = "", Code = "";
    public DateTime Expires, LastPoll;
    public bool Approved;
}
