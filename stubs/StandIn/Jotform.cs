// Stands in for the Jotform REST API (https://api.jotform.com) at /jotform/: the six GETs
// JotformService makes, served from DIR/jotform/forms.json, which is re-read on every request.
// Submissions and reports carry both Jotform's own names (form_id, created_at, updated_at) and the
// camelCase names JotformService actually reads (formId, createdAt, updatedAt).
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace StandIn;

public static class JotformStandIn
{
    public static void Map(WebApplication app, StandInSettings s)
    {
        var limitLeft = new StrongBox<int>(1000);
        var api = app.MapGroup("/jotform");
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var req = ctx.HttpContext.Request;
            ctx.HttpContext.Items["limitLeft"] = limitLeft;
            if (req.Query["apiKey"] == s.JotformKey) return await next(ctx);
            var message = $"You're not authorized to use ({req.Path.Value![8..]})";
            return Util.Json(new JsonObject { ["responseCode"] = 401, ["message"] = message, ["content"] = "" }, 401);
        });

        api.MapGet("/user/forms", (HttpContext ctx) => Page(ctx, Forms(s).Select(Summary).ToList(), null));
        api.MapGet("/form/{id}", (string id, HttpContext ctx) => Find(s, id) is { } f ? Ok(ctx, Summary(f)) : NotFound(ctx));
        api.MapGet("/form/{id}/questions", (string id, HttpContext ctx) =>
        {
            if (Find(s, id) is not { } f) return NotFound(ctx);
            var questions = new JsonObject();
            if (f["questions"] is JsonObject o) questions = (JsonObject)o.DeepClone();
            else if (f["questions"] is JsonArray a)
                for (var n = 0; n < a.Count; n++)
                    questions[(string?)a[n]?["qid"] ?? (n + 1).ToString()] = a[n]?.DeepClone();
            return Ok(ctx, questions);
        });
        api.MapGet("/form/{id}/submissions", (string id, HttpContext ctx) =>
            Find(s, id) is { } f ? Page(ctx, Children(f, "submissions"), "created_at") : NotFound(ctx));
        api.MapGet("/submission/{id}", (string id, HttpContext ctx) =>
            Forms(s).SelectMany(f => Children(f, "submissions")).FirstOrDefault(x => (string?)x["id"] == id) is { } sub
                ? Ok(ctx, sub) : NotFound(ctx));
        api.MapGet("/form/{id}/reports", (string id, HttpContext ctx) =>
            Find(s, id) is { } f ? Ok(ctx, new JsonArray(Children(f, "reports").ToArray<JsonNode>())) : NotFound(ctx));
    }

    /// <summary>forms.json: a JSON array of forms (see Program.cs); empty when the file is absent.</summary>
    private static List<JsonObject> Forms(StandInSettings s)
    {
        var path = Path.Combine(s.DataDir, "jotform", "forms.json");
        return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonArray a
            ? a.OfType<JsonObject>().ToList() : new List<JsonObject>();
    }

    private static JsonObject? Find(StandInSettings s, string id) => Forms(s).FirstOrDefault(f => (string?)f["id"] == id);

    /// <summary>The form without its nested lists, with count/new/today computed unless the data sets them.</summary>
    private static JsonObject Summary(JsonObject form)
    {
        var subs = Children(form, "submissions");
        var o = (JsonObject)form.DeepClone();
        foreach (var key in new[] { "questions", "submissions", "reports" }) o.Remove(key);
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        o["count"] ??= subs.Count.ToString();  // Jotform sends these counts as strings
        o["new"] ??= subs.Count(x => x["new"]?.ToString() == "1").ToString();
        o["today"] ??= subs.Count(x => ((string?)x["created_at"] ?? "").StartsWith(today)).ToString();
        o["status"] ??= "ENABLED";
        return o;
    }

    /// <summary>A form's submissions or reports, with form_id defaulted and camelCase aliases added.</summary>
    private static List<JsonObject> Children(JsonObject form, string key) =>
        (form[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(x =>
        {
            var o = (JsonObject)x.DeepClone();
            o["form_id"] ??= (string?)form["id"];
            if (key == "submissions") o["status"] ??= "ACTIVE";
            foreach (var (snake, camel) in new[] { ("form_id", "formId"), ("created_at", "createdAt"), ("updated_at", "updatedAt") })
                if (o[snake] != null) o[camel] ??= o[snake]!.DeepClone();
            return o;
        }).ToList();

    /// <summary>
    /// A list answer: filter[field]=value (field may end in :gt, :lt or :ne; string comparison),
    /// orderby=field[,ASC] (default: newest first by created_at), offset and limit (default 20, at
    /// most 1000); resultSet.count is the number of items on this page, as Jotform sends it.
    /// </summary>
    private static IResult Page(HttpContext ctx, List<JsonObject> items, string? defaultOrder)
    {
        var q = ctx.Request.Query;
        foreach (var (k, v) in q.Where(p => p.Key.StartsWith("filter[") && p.Key.EndsWith("]")))
        {
            var field = k[7..^1].Split(':');
            var op = field.Length > 1 ? field[1] : "eq";
            items = items.Where(x =>
            {
                var c = string.CompareOrdinal(x[field[0]]?.ToString(), v.ToString());
                return op switch { "gt" => c > 0, "lt" => c < 0, "ne" => c != 0, _ => c == 0 };
            }).ToList();
        }
        var order = q["orderby"].ToString() is { Length: > 0 } ob ? ob : defaultOrder;
        if (order != null)
        {
            var parts = order.Split(',');
            items = parts.Length > 1 && parts[1].Trim().Equals("ASC", StringComparison.OrdinalIgnoreCase)
                ? items.OrderBy(x => x[parts[0]]?.ToString(), StringComparer.Ordinal).ToList()
                : items.OrderByDescending(x => x[parts[0]]?.ToString(), StringComparer.Ordinal).ToList();
        }
        var offset = int.TryParse(q["offset"], out var o) && o > 0 ? o : 0;
        var limit = int.TryParse(q["limit"], out var l) && l > 0 ? Math.Min(l, 1000) : 20;
        var page = items.Skip(offset).Take(limit).ToArray<JsonNode>();
        var result = Envelope(ctx, 200, "success", new JsonArray(page));
        result["resultSet"] = new JsonObject { ["offset"] = offset, ["limit"] = limit, ["count"] = page.Length };
        if (order != null) result["resultSet"]!["orderby"] = order;
        return Util.Json(result);
    }

    private static IResult Ok(HttpContext ctx, JsonNode content) => Util.Json(Envelope(ctx, 200, "success", content));

    private static IResult NotFound(HttpContext ctx) =>
        Util.Json(Envelope(ctx, 404, $"Requested URL ({ctx.Request.Path.Value![8..]}) is not available!", ""), 404);

    /// <summary>Jotform's envelope; each answered call uses up one of the calls left, also sent as header limit-left.</summary>
    private static JsonObject Envelope(HttpContext ctx, int code, string message, JsonNode content)
    {
        var left = Math.Max(0, Interlocked.Decrement(ref ((StrongBox<int>)ctx.Items["limitLeft"]!).Value));
        ctx.Response.Headers["limit-left"] = left.ToString();
        return new JsonObject
        {
            ["responseCode"] = code, ["message"] = message, ["content"] = content, ["duration"] = "1ms", ["limit-left"] = left,
        };
    }
}
