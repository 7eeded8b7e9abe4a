// Stands in for Google: the OAuth token endpoint https://oauth2.googleapis.com/token (used by
// GoogleDriveClient, and by FirebaseAdmin through the service account JSON's token_uri) at
// /google/token, and the Drive v3 calls GoogleDriveClient makes (base
// https://www.googleapis.com/drive/v3/) at /google/drive/v3/, served from DIR/drive/.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

public static class GoogleStandIn
{
    private const string FolderMime = "application/vnd.google-apps.folder";

    public static void Map(WebApplication app, StandInSettings s, Tokens tokens)
    {
        // Form grant_type=urn:ietf:params:oauth:grant-type:jwt-bearer&assertion=<JWT>. The JWT's
        // signature is not verified; its payload must carry iss, aud, iat and exp.
        app.MapPost("/google/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer")
                return Refuse($"Invalid grant_type: {form["grant_type"]}");
            var claims = ReadJwt(form["assertion"].ToString());
            if (claims == null) return Refuse("Invalid JWT Signature.");
            var iss = claims["iss"]!.GetValue<string>();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var (iat, exp) = (claims["iat"]!.GetValue<long>(), claims["exp"]!.GetValue<long>());
            if (exp < now - 300 || iat > now + 300 || exp - iat > 3660)
                return Refuse("Invalid JWT: Token must be a short-lived token (60 minutes) and in a reasonable timeframe. Check your iat and exp values in the JWT claim.");
            if (Util.Lines(s, "google/refused.txt").Contains(iss))
                return Refuse("Invalid grant: account not found");
            return Util.Json(new JsonObject
            {
                ["access_token"] = tokens.Issue("google", iss), ["expires_in"] = Tokens.LifetimeSeconds, ["token_type"] = "Bearer",
            });
        });

        var drive = app.MapGroup("/google/drive/v3");
        drive.AddEndpointFilter(async (ctx, next) => tokens.Check(ctx.HttpContext.Request, "google") == null
            ? Error(401, "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "authError", "Authorization", "UNAUTHENTICATED")
            : await next(ctx));

        drive.MapGet("/about", (HttpRequest req) =>
        {
            if (string.IsNullOrEmpty(req.Query["fields"]))
                return Error(400, "The 'fields' parameter is required for this method.", "required", "fields");
            var email = tokens.Check(req, "google")!;
            // The display name here is the part of the address before the @, not the name the
            // account holds as on Drive.
            return Util.Json(new JsonObject { ["user"] = new JsonObject
            {
                ["kind"] = "drive#user", ["displayName"] = email.Split('@')[0], ["me"] = true, ["emailAddress"] = email,
            } });
        });

        drive.MapGet("/files", (HttpRequest req) =>
        {
            var filters = ParseQuery(req.Query["q"].ToString());
            if (filters == null) return Error(400, "Invalid Value", "invalid", "q");
            var offset = 0;
            // The page token here is a plain numeric offset, unlike Drive's opaque tokens, so a
            // client must pass it back unchanged rather than build one.
            if (!string.IsNullOrEmpty(req.Query["pageToken"]) && !int.TryParse(req.Query["pageToken"], out offset))
                return Error(400, "Invalid Value", "invalid", "pageToken");
            var size = int.TryParse(req.Query["pageSize"], out var n) && n is > 0 and <= 1000 ? n : s.PageSize;
            var matches = Items(s).Where(i => filters.All(f => f(i))).ToList();
            // The fields parameter is ignored, so every file carries all the properties ToJson
            // sets, whereas Drive's files.list returns only kind, id, name and mimeType unless
            // fields asks for more.
            var result = new JsonObject
            {
                ["kind"] = "drive#fileList", ["incompleteSearch"] = false,
                ["files"] = new JsonArray(matches.Skip(offset).Take(size).Select(i => (JsonNode)ToJson(i)).ToArray()),
            };
            if (offset + size < matches.Count) result["nextPageToken"] = (offset + size).ToString();
            return Util.Json(result);
        });

        drive.MapGet("/files/{id}", (string id, HttpRequest req) =>
        {
            var item = Items(s).FirstOrDefault(i => i.Id == id);
            if (item == null) return Error(404, $"File not found: {id}.", "notFound", "fileId");
            if (req.Query["alt"] != "media") return Util.Json(ToJson(item));
            return item.Mime == FolderMime
                ? Error(403, "Only files with binary content can be downloaded.", "fileNotDownloadable", "alt")
                : Results.File(item.E.FullPath, item.Mime);
        });
    }

    /// <summary>A Drive item: files get an id derived from their path; folders use their path as id.</summary>
    private sealed record Item(string Id, string Mime, string Parent, Util.Entry E);

    private static IEnumerable<Item> Items(StandInSettings s) =>
        Util.Scan(s, "drive", includeRoot: false).Select(e => new Item(
            e.IsFolder ? e.Rel : Util.StableId("1d", e.Rel),
            e.IsFolder ? FolderMime : Util.MimeOf(e.Name),
            e.ParentRel == "" ? "root" : e.ParentRel!, e));

    private static JsonObject ToJson(Item i)
    {
        // Folders get the same file/d/ webViewLink as files here, whereas Drive links folders
        // under drive/folders/.
        var o = new JsonObject
        {
            ["kind"] = "drive#file", ["id"] = i.Id, ["name"] = i.E.Name, ["mimeType"] = i.Mime,
            ["parents"] = new JsonArray(i.Parent), ["trashed"] = false,
            ["modifiedTime"] = Util.Iso(i.E.Modified), ["createdTime"] = Util.Iso(i.E.Created),
            ["webViewLink"] = $"https://drive.google.com/file/d/{i.Id}/view?usp=drivesdk",
            ["capabilities"] = new JsonObject { ["canDownload"] = i.Mime != FolderMime, ["canEdit"] = false },
        };
        if (i.Mime == FolderMime) return o;
        o["size"] = i.E.Size.ToString();  // Drive sends int64 values as strings
        o["md5Checksum"] = Util.Hex(MD5.HashData(File.ReadAllBytes(i.E.FullPath)));
        o["webContentLink"] = $"https://drive.google.com/uc?id={i.Id}&export=download";
        return o;
    }

    // One clause of the q language, followed by "and" or the end: trashed and mimeType
    // comparisons, '<id>' in parents, and modifiedTime comparisons (a time without zone is UTC).
    private static readonly Regex Clause = new(
        @"\G\s*(?:(?<f>trashed)\s*(?<op>!=|=)\s*(?<v>true|false)" +
        @"|(?<f>mimeType)\s*(?<op>!=|=)\s*'(?<v>(?:[^'\\]|\\.)*)'" +
        @"|'(?<v>(?:[^'\\]|\\.)*)'\s+in\s+(?<f>parents)" +
        @"|(?<f>modifiedTime)\s*(?<op><=|>=|!=|<|>|=)\s*'(?<v>[^']*)')\s*(?:and\b|$)",
        RegexOptions.IgnoreCase);

    /// <summary>The q filter as predicates (all must hold); null when q has a clause this stand-in does not know.</summary>
    private static List<Func<Item, bool>>? ParseQuery(string q)
    {
        var filters = new List<Func<Item, bool>>();
        var pos = 0;
        for (var m = Clause.Match(q); m.Success && m.Length > 0; m = Clause.Match(q, pos))
        {
            pos = m.Index + m.Length;
            var (field, op) = (m.Groups["f"].Value.ToLowerInvariant(), m.Groups["op"].Value);
            var v = Regex.Replace(m.Groups["v"].Value, @"\\(.)", "$1");
            Func<Item, bool>? f = field switch
            {
                "trashed" => _ => (v == "false") == (op == "="),
                "parents" => i => i.Parent == v,
                "mimetype" => i => (i.Mime == v) == (op == "="),
                _ => DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
                    ? i => i.E.Modified.CompareTo(t) is var c && op switch
                    {
                        "<" => c < 0, "<=" => c <= 0, ">" => c > 0, ">=" => c >= 0, "=" => c == 0, _ => c != 0,
                    }
                    : null,
            };
            if (f == null) return null;
            filters.Add(f);
        }
        return q.Length == 0 || pos == q.Length ? filters : null;
    }

    /// <summary>The JWT payload when the assertion has three base64url parts and iss/aud/iat/exp; else null.</summary>
    private static JsonObject? ReadJwt(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3 || parts.Any(p => p.Length == 0)) return null;
        try
        {
            var raw = parts.Select(p => Convert.FromBase64String(
                p.Replace('-', '+').Replace('_', '/').PadRight(p.Length + (4 - p.Length % 4) % 4, '='))).ToArray();
            if (JsonNode.Parse(raw[0]) is not JsonObject header || header["alg"] == null) return null;
            if (JsonNode.Parse(raw[1]) is not JsonObject claims || claims["aud"] == null) return null;
            _ = (claims["iss"]!.GetValue<string>(), claims["iat"]!.GetValue<long>(), claims["exp"]!.GetValue<long>());
            return claims;
        }
        catch (Exception) { return null; }
    }

    private static IResult Refuse(string description) =>
        Util.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = description }, 400);

    /// <summary>A Google API error body, as Drive sends it.</summary>
    public static IResult Error(int code, string message, string reason, string location, string? status = null)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message, ["errors"] = new JsonArray(new JsonObject
        {
            ["message"] = message, ["domain"] = "global", ["reason"] = reason,
            ["location"] = location, ["locationType"] = location == "Authorization" ? "header" : "parameter",
        }) };
        if (status != null) error["status"] = status;
        return Util.Json(new JsonObject { ["error"] = error }, code);
    }
}
