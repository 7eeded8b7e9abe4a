// Stands in for the ClickHelp REST API, served from DIR/clickhelp/ under /clickhelp/api/v1/.
//
// The wire API (the ClickHelpClient still to be written must match it). {BaseUrl} is
// DocumentIntegration.BaseUrl, here http://127.0.0.1:PORT/clickhelp. Every call sends
// "Authorization: Basic base64(login:apiKey)"; a wrong or missing pair gets 401
// {"message":"Authorization has been denied for this request."}. JSON is camelCase.
//   GET  {BaseUrl}/api/v1/projects[?parentId={id}]  -> 200 [project, ...] (parentId: only items
//        whose parentId equals it, case-insensitive). TestConnectionAsync can use GET projects.
//   GET  {BaseUrl}/api/v1/projects/{id}             -> 200 project, or 404 {"message":...}
//        project = {"id","name","title","parentId","sourceProjectId","isPublication","isPublished",
//        "createdOn","modifiedOn" (ISO 8601 UTC),"fullUrl","url","publicUrl","language","version",...}
//   POST {BaseUrl}/api/v1/projects/{id}?action=export with body
//        {"format":"Pdf"|"WebHelp","outputFileName":"Storage/...","exportPresetName":"Default"}
//        -> 200 {"taskKey":"..."}; 404 for an unknown id; 400 for another action, a missing format,
//        or an outputFileName not starting with "Storage/" or holding "..".
//   GET  {BaseUrl}/api/v1/tasks/{taskKey}            -> 200 {"taskKey","isFinished","isSucceeded",
//        "statusText","outputFileName"}; while running isFinished=false and isSucceeded=null, so a
//        client polls until isFinished (or isSucceeded != null). 404 for an unknown key.
//   GET  {BaseUrl}/api/v1/storage/{outputFileName}   -> 200 the exported bytes (path segments
//        URL-escaped, "Storage/" prefix included), or 404.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public static class ClickHelpStandIn
{
    private sealed record ExportTask(string Key, string ProjectId, string Format, string Output, DateTime Started)
    {
        public bool? Succeeded { get; set; }
        public string Status { get; set; } = "Exporting";
    }

    private sealed record ExportBody(string? Format, string? OutputFileName, string? ExportPresetName);

    public static void Map(WebApplication app, StandInSettings s)
    {
        var tasks = new ConcurrentDictionary<string, ExportTask>();
        var dir = Path.Combine(s.DataDir, "clickhelp");
        var api = app.MapGroup("/clickhelp/api/v1");
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{s.ClickHelpLogin}:{s.ClickHelpKey}"));
        api.AddEndpointFilter(async (ctx, next) =>
        {
            if (ctx.HttpContext.Request.Headers.Authorization.ToString() == expected) return await next(ctx);
            ctx.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"ClickHelp\"";
            return Message(401, "Authorization has been denied for this request.");
        });

        api.MapGet("/projects", (string? parentId) => Util.Json(new JsonArray(Projects(dir)
            .Where(p => parentId == null || string.Equals((string?)p["parentId"], parentId, StringComparison.OrdinalIgnoreCase))
            .Select(p => (JsonNode)p).ToArray())));
        api.MapGet("/projects/{id}", (string id) => Find(dir, id) is { } p ? Util.Json(p) : Message(404, $"Project '{id}' not found."));

        api.MapPost("/projects/{id}", async (string id, string? action, HttpRequest req) =>
        {
            if (action != "export") return Message(400, $"Unknown action '{action}'.");
            if (Find(dir, id) == null) return Message(404, $"Project '{id}' not found.");
            ExportBody? body = null;
            try { body = await JsonSerializer.DeserializeAsync<ExportBody>(req.Body, JsonSerializerOptions.Web); }
            catch (JsonException) { }
            var output = body?.OutputFileName ?? "";
            if (string.IsNullOrEmpty(body?.Format)) return Message(400, "The body must be JSON with format and outputFileName.");
            if (!output.StartsWith("Storage/") || output.Split('/').Contains("..") || output.EndsWith('/'))
                return Message(400, "outputFileName must be a file path under Storage/.");
            var task = new ExportTask(Guid.NewGuid().ToString("N"), id, body.Format, output, DateTime.UtcNow);
            tasks[task.Key] = task;
            return Util.Json(new JsonObject { ["taskKey"] = task.Key });
        });

        // The export runs on the first poll at least --clickhelp-export-ms after it started: it copies
        // DIR/clickhelp/{id}.pdf (Pdf) or {id}.zip (WebHelp; other formats: {id}.{format lower-cased})
        // to DIR/clickhelp/{outputFileName}, or fails when that content file is missing.
        api.MapGet("/tasks/{taskKey}", (string taskKey) =>
        {
            if (!tasks.TryGetValue(taskKey, out var t)) return Message(404, $"Task '{taskKey}' not found.");
            lock (t)
            {
                if (t.Succeeded == null && DateTime.UtcNow >= t.Started.AddMilliseconds(s.ClickHelpExportMs))
                {
                    var ext = t.Format.ToLowerInvariant() switch { "pdf" => "pdf", "webhelp" => "zip", var f => f };
                    var (source, target) = (Path.Combine(dir, $"{t.ProjectId}.{ext}"), Path.Combine(dir, t.Output));
                    t.Succeeded = File.Exists(source);
                    if (t.Succeeded == true) { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(source, target, true); }
                    t.Status = t.Succeeded == true ? "Export completed successfully."
                        : $"Export failed: publication '{t.ProjectId}' has no {t.Format} output ({t.ProjectId}.{ext}).";
                }
                return Util.Json(new JsonObject
                {
                    ["taskKey"] = t.Key, ["isFinished"] = t.Succeeded != null, ["isSucceeded"] = t.Succeeded,
                    ["statusText"] = t.Status, ["outputFileName"] = t.Output,
                });
            }
        });

        api.MapGet("/storage/{**path}", (string path) =>
        {
            var full = Path.GetFullPath(Path.Combine(dir, path));
            return path.StartsWith("Storage/") && full.StartsWith(Path.Combine(dir, "Storage") + Path.DirectorySeparatorChar) && File.Exists(full)
                ? Results.File(full, Util.MimeOf(full))
                : Message(404, $"File '{path}' not found.");
        });
    }

    private static JsonObject? Find(string dir, string id) =>
        Projects(dir).FirstOrDefault(p => string.Equals((string?)p["id"], id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// DIR/clickhelp/*.json, one project or publication each, read on every call. Missing fields get
    /// defaults: id = file name, name/title = id, isPublication = false, isPublished = isPublication,
    /// createdOn/modifiedOn = newest write time of {id}.json/.pdf/.zip.
    /// </summary>
    private static IEnumerable<JsonObject> Projects(string dir)
    {
        if (!Directory.Exists(dir)) yield break;
        foreach (var file in Directory.GetFiles(dir, "*.json").Order(StringComparer.Ordinal))
        {
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject p) continue;
            var id = (string?)p["id"] ?? Path.GetFileNameWithoutExtension(file);
            var time = Util.Iso(new[] { ".json", ".pdf", ".zip" }.Select(e => Path.Combine(dir, id + e))
                .Where(File.Exists).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(File.GetLastWriteTimeUtc(file)).Max());
            p["id"] = id;
            p["name"] ??= (string?)p["title"] ?? id;
            p["title"] ??= (string?)p["name"];
            p["isPublication"] ??= false;
            p["isPublished"] ??= p["isPublication"]!.GetValue<bool>();
            p["createdOn"] ??= time;
            p["modifiedOn"] ??= time;
            yield return p;
        }
    }

    private static IResult Message(int status, string message) => Util.Json(new JsonObject { ["message"] = message }, status);
}
