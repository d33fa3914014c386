// Stand-in for the TELTATIX server (not the real service). It answers the API that the Core calls
// from its data folder (--data DIR) and its own state: the plug-ins and their versions, package.json
// files, zips and logos, notices, and permission requests, which it keeps to be read at
// /permissions. Sign-in is a stand-in too: /login signs in the user it was started with (--user)
// and posts that user's tokens to the Core's local listener; tokens live --token-life seconds.
// Issued tokens are kept in a file (--state). The licence stand-in always refuses.
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Each request re-reads the plugin folders and notices under the data folder, so edits there show
// up without a restart. The list endpoints answer only when SignedIn gives true or false, and a
// version's visibility also depends on the signed-in user's grant. One lock on the access-token
// map guards both token sets across requests, and every issue of tokens rewrites the state file.
// Zips are built in memory per request.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(app.Environment.ContentRootPath, "data"));
var user = app.Configuration["user"] ?? "dev";
var tokenLife = int.Parse(app.Configuration["token-life"] ?? "3600");
// Issued tokens outlive a restart, as a real server's do.
var stateFile = app.Configuration["state"] ?? Path.Combine(Path.GetTempPath(), "teltatix-server-tokens.json");
var state = File.Exists(stateFile) ? JsonSerializer.Deserialize<Tokens>(File.ReadAllText(stateFile)) : new Tokens();
var accessTokens = state.Access;
var refreshTokens = state.Refresh;
var permissions = new JsonArray();
var callback = new HttpClient();

string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}";
JsonNode Read(string path) => JsonNode.Parse(File.ReadAllText(path));
JsonNode Body(HttpRequest r) => JsonNode.Parse(new StreamReader(r.Body).ReadToEndAsync().Result);
IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");
IResult Refused() => Json(new JsonObject {["code"] = 20005, ["message"] = "invalid token"});
string PluginDir(string name) => Path.Combine(data, "plugins", name);
IEnumerable<string> PluginNames() => Directory.GetDirectories(Path.Combine(data, "plugins")).Select(Path.GetFileName).Order();

// An empty token is anonymous; any other must be live. Null means refused.
bool? SignedIn(string token)
{
    lock (accessTokens)
    {
        if (string.IsNullOrEmpty(token)) return false;
        return accessTokens.TryGetValue(token, out var expiry) && expiry > DateTime.Now ? true : null;
    }
}

JsonObject NewTokens()
{
    var access = Guid.NewGuid().ToString("N");
    var refresh = Guid.NewGuid().ToString("N");
    lock (accessTokens)
    {
        accessTokens[access] = DateTime.Now.AddSeconds(tokenLife);
        refreshTokens.Add(refresh);
        File.WriteAllText(stateFile, JsonSerializer.Serialize(state));
    }

    return new JsonObject {["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = tokenLife, ["name"] = user};
}

// A version as the Core reads it: an auth-only version is Auth (1) unless the user is granted it.
JsonObject Version(HttpRequest r, string name, JsonNode v, bool signedIn)
{
    var version = (string) v["version"];
    var granted = signedIn && (v["granted"]?.AsArray().Any(g => (string) g == user) ?? false);
    return new JsonObject
    {
        ["name"] = name, ["version"] = version, ["tag"] = (string) v["tag"], ["unity"] = (string) v["unity"] ?? "",
        ["changelog"] = (string) v["changelog"] ?? "",
        ["visibility"] = (bool?) v["authOnly"] == true && !granted ? 1 : 0,
        ["_package"] = $"{Base(r)}/package/{name}/{version}", ["url"] = $"{Base(r)}/zip/{name}/{version}",
    };
}

// The versions of one tag, newest first (plugin.json lists them oldest first).
IEnumerable<JsonNode> TagVersions(JsonNode plugin, string tag) =>
    plugin["versions"].AsArray().Where(v => (string) v["tag"] == tag).Reverse();

app.MapPost("/tool_list", (HttpRequest r, string token) =>
{
    if (SignedIn(token) is not bool signedIn) return Refused();
    var pageLimit = (int?) Body(r)["pageLimit"] ?? 3;
    var list = new JsonArray();
    foreach (var name in PluginNames())
    {
        var plugin = Read(Path.Combine(PluginDir(name), "plugin.json"));
        var versions = new JsonArray();
        var tags = new JsonArray();
        foreach (var tag in plugin["tags"].AsArray())
        {
            var tagVersions = TagVersions(plugin, (string) tag["name"]).ToList();
            foreach (var v in tagVersions.Take(pageLimit)) versions.Add(Version(r, name, v, signedIn));
            tags.Add(new JsonObject {["name"] = (string) tag["name"], ["badges"] = tag["badges"]?.DeepClone() ?? new JsonArray(), ["total"] = tagVersions.Count});
        }

        var info = plugin.DeepClone().AsObject();
        info["name"] = name;
        info["logo"] = $"{Base(r)}/logo/{name}";
        info["tags"] = tags;
        info["versions"] = versions;
        list.Add(info);
    }

    return Json(new JsonObject {["list"] = list});
});

app.MapPost("/version_list", (HttpRequest r, string token) =>
{
    if (SignedIn(token) is not bool signedIn) return Refused();
    var body = Body(r);
    var name = Path.GetFileName((string) body["name"]);
    var plugin = Read(Path.Combine(PluginDir(name), "plugin.json"));
    var page = TagVersions(plugin, (string) body["tag"]).Skip((int) body["offset"]).Take((int) body["pageLimit"]);
    return Json(new JsonObject {["list"] = new JsonArray(page.Select(v => (JsonNode) Version(r, name, v, signedIn)).ToArray())});
});

app.MapGet("/package/{name}/{version}", (string name, string version) =>
{
    var file = Path.Combine(PluginDir(Path.GetFileName(name)), Path.GetFileName(version), "package.json");
    return File.Exists(file) ? Results.Content(File.ReadAllText(file), "application/json") : Results.NotFound();
});

// The zip of a version's folder, with each folder's directory entry before its files.
app.MapGet("/zip/{name}/{version}", (string name, string version) =>
{
    var root = Path.Combine(PluginDir(Path.GetFileName(name)), Path.GetFileName(version));
    if (!Directory.Exists(root)) return Results.NotFound();
    var stream = new MemoryStream();
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
    {
        void Add(string dir, string prefix)
        {
            if (prefix != "") zip.CreateEntry(prefix);
            foreach (var file in Directory.GetFiles(dir).Order()) zip.CreateEntryFromFile(file, prefix + Path.GetFileName(file));
            foreach (var sub in Directory.GetDirectories(dir).Order()) Add(sub, prefix + Path.GetFileName(sub) + "/");
        }

        Add(root, "");
    }

    return Results.File(stream.ToArray(), "application/zip", $"{name}-{version}.zip");
});

app.MapGet("/logo/{name}", (string name) =>
{
    var file = Path.Combine(PluginDir(Path.GetFileName(name)), "logo.png");
    return File.Exists(file) ? Results.File(File.ReadAllBytes(file), "image/png") : Results.NotFound();
});

app.MapGet("/login", async (string redirect_uri, int port) =>
{
    var tokens = NewTokens();
    tokens["open_id"] = $"{user}-open-id";
    tokens["teltatix_token"] = $"{user}-teltatix";
    var content = new StringContent(tokens.ToJsonString(), Encoding.UTF8);
    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
    var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/") {Content = content};
    request.Headers.TryAddWithoutValidation("Origin", new Uri(redirect_uri).GetLeftPart(UriPartial.Authority));
    await callback.SendAsync(request);
    return Results.Text($"Signed in as {user}.");
});

app.MapGet("/refresh_token", (string refresh_token) =>
{
    lock (accessTokens)
    {
        if (!refreshTokens.Remove(refresh_token ?? "")) return Refused();
    }

    return Json(NewTokens());
});

app.MapPost("/permission", (HttpRequest r) =>
{
    var request = Body(r);
    lock (permissions) permissions.Add(request);
    Console.WriteLine($"permission request: {request.ToJsonString()}");
    return Json(new JsonObject {["code"] = 0, ["message"] = "success"});
});

app.MapGet("/permissions", () =>
{
    lock (permissions) return Json(permissions.DeepClone());
});

app.MapPost("/get_license_data", () => Results.Json(new {code = 403, message = "licence refused"}, statusCode: 403));

app.MapPost("/notice_list", (HttpRequest r) =>
{
    var tools = Body(r)["list"]?.AsArray().Select(t => (string) t["name"]).ToHashSet() ?? new HashSet<string>();
    var file = Path.Combine(data, "notices.json");
    var notices = File.Exists(file) ? Read(file).AsArray().Where(n => tools.Contains((string) n["tool_name"])) : Enumerable.Empty<JsonNode>();
    return Json(new JsonObject {["list"] = new JsonArray(notices.Select(n => n.DeepClone()).ToArray())});
});

app.Run();

class Tokens
{
    public Dictionary<string, DateTime> Access { get; set; } = new Dictionary<string, DateTime>();
    public HashSet<string> Refresh { get; set; } = new HashSet<string>();
}
