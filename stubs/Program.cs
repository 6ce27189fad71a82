// Stand-in for the two servers elkcollect talks to that can't be had here: Elasticsearch on port
// 9200 (as NEST 7 calls it), storing each document as stubs/data/{index}/{id}.json, and the backup
// appliance's REST API on port 80, answering from stubs/ueb.json. Run it from the project's root.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
// Member names go out as written: _index, BackupStatus.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var ueb = JsonNode.Parse(File.ReadAllText("stubs/ueb.json"));

string Store(string index, string id, string doc)
{
    Directory.CreateDirectory(Path.Combine("stubs/data", index));
    var file = Path.Combine("stubs/data", index, id + ".json");
    var result = File.Exists(file) ? "updated" : "created";
    File.WriteAllText(file, doc);
    return result;
}

JsonArray Where(string list, string member, string value)
{
    return new JsonArray(ueb[list].AsArray().Where(x => x[member]?.ToString() == value).Select(x => x.DeepClone()).ToArray());
}

app.Use(async (context, next) =>
{
    if (context.Connection.LocalPort == 9200)
    {
        context.Response.Headers["X-elastic-product"] = "Elasticsearch";
    }
    await next();
});

// Elasticsearch
app.MapMethods("/", new[] { "GET", "HEAD" }, () => Results.Json(new
{
    name = "stubs",
    cluster_name = "stubs",
    version = new { number = "7.17.5", build_flavor = "default" },
    tagline = "You Know, for Search"
}));
app.MapPut("/{index}/_doc/{id}", async (string index, string id, HttpRequest request) =>
{
    var doc = await new StreamReader(request.Body).ReadToEndAsync();
    // _version is always 1 here, even on overwrite, whereas Elasticsearch raises it on each write.
    return Results.Json(new { _index = index, _type = "_doc", _id = id, _version = 1, result = Store(index, id, doc), _shards = new { total = 1, successful = 1, failed = 0 } });
});
app.MapPost("/_bulk", async (HttpRequest request) =>
{
    var lines = (await new StreamReader(request.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
    var items = new List<object>();
    for (var i = 0; i + 1 < lines.Length; i += 2)
    {
        // Only index actions are read, each followed by one source line. Other actions, which
        // Elasticsearch accepts, fail here.
        var action = JsonNode.Parse(lines[i])["index"];
        string index = action["_index"].ToString(), id = action["_id"].ToString();
        // Each item gets status 200, where Elasticsearch gives 201 for a created document.
        items.Add(new { index = new { _index = index, _type = "_doc", _id = id, status = 200, result = Store(index, id, lines[i + 1]) } });
    }
    return Results.Json(new { took = 1, errors = false, items });
});

// The appliance's REST API
app.MapGet("/api/systems/details", () => Results.Json(new { appliance = ueb["appliance"] }));
app.MapGet("/api/jobs/history/", () => Results.Json(new { data = ueb["jobs"] }));
app.MapGet("/api/jobs/status-from-ID/", (string id) => Results.Json(new { jobs = Where("jobs", "backup_id", id) }));
app.MapGet("/api/backups/", (string bid) =>
{
    var backups = Where("backups", "id", bid);
    return backups.Count == 0 ? Results.Json(new { }) : Results.Json(new { BackupStatus = backups });
});
app.MapGet("/api/reports/replication/capacity/", () => Results.Json(new { data = ueb["replication_capacity"] }));

app.Run();
