// Stands in for Microsoft: the Entra ID token endpoint
// https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token at /microsoft/{tenant}/oauth2/v2.0/token,
// and the Microsoft Graph v1.0 calls SharePointClient makes (base https://graph.microsoft.com/v1.0/)
// at /graph/v1.0/, serving one site with one document library from DIR/sharepoint/.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

public static class MicrosoftStandIn
{
    public const string DriveId = "b!StandInDocumentLibrary";
    private const string SiteId = "standin.sharepoint.com,00000000-0000-0000-0000-000000000001,00000000-0000-0000-0000-000000000002";
    private const string SiteUrl = "https://standin.sharepoint.com/sites/standin", WebRoot = SiteUrl + "/Shared%20Documents";

    /// <summary>Delta state: per issued token, the items (id -> folder?, modified) its scope held then;
    /// per multi-page round, the changes and the token its last page hands out.</summary>
    private sealed class DeltaState
    {
        public readonly ConcurrentDictionary<string, Dictionary<string, (bool Folder, DateTime Modified)>> Snapshots = new();
        public readonly ConcurrentDictionary<string, (List<JsonObject> Changes, string Token)> Rounds = new();
    }

    public static void Map(WebApplication app, StandInSettings s, Tokens tokens)
    {
        var d = new DeltaState();
        // Client-credentials grant: client_id, client_secret, scope (must end in /.default).
        app.MapPost("/microsoft/{tenantId}/oauth2/v2.0/token", async (string tenantId, HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            if (form["grant_type"] != "client_credentials")
                return AadError(400, "unsupported_grant_type", 70003, "AADSTS70003: The app requested an unsupported grant type.");
            if (string.IsNullOrEmpty(form["client_id"]))
                return AadError(400, "invalid_request", 900144, "AADSTS900144: The request body must contain the following parameter: 'client_id'.");
            if (!form["scope"].ToString().EndsWith("/.default"))
                return AadError(400, "invalid_scope", 1002012, "AADSTS1002012: The provided value for scope is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier.");
            // Any tenant and any client_id get a token as long as the secret matches the one
            // configured value, unlike Entra ID, which checks the client_id and secret against an
            // app registration in that tenant.
            if (form["client_secret"] != s.MicrosoftSecret)
                return AadError(401, "invalid_client", 7000215, "AADSTS7000215: Invalid client secret provided.");
            return Util.Json(new JsonObject
            {
                ["token_type"] = "Bearer", ["expires_in"] = Tokens.LifetimeSeconds, ["ext_expires_in"] = Tokens.LifetimeSeconds,
                ["access_token"] = tokens.Issue("microsoft", $"{tenantId}/{form["client_id"]}"),
            });
        });

        app.MapGet("/graph/v1.0/{**rest}", (string rest, HttpRequest req) =>
        {
            if (tokens.Check(req, "microsoft") == null)
                return GraphError(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
            var items = Items(s);
            var root = items[0];
            if (rest.StartsWith("sites/"))
            {
                // Any site id (host,guid,guid or host:/sites/x:) names the one stand-in site.
                if (rest.EndsWith("/drive/root/delta")) return Delta(req, s, d, root, items);
                return Util.Json(rest.EndsWith("/drive")
                    ? new JsonObject { ["id"] = DriveId, ["driveType"] = "documentLibrary", ["name"] = "Documents", ["webUrl"] = WebRoot }
                    : new JsonObject { ["id"] = SiteId, ["name"] = "standin", ["displayName"] = "Stand-in site", ["webUrl"] = SiteUrl });
            }
            if (!rest.StartsWith("drives/" + DriveId + "/"))
                return GraphError(404, "itemNotFound", "The resource could not be found.");
            var tail = rest[(DriveId.Length + 8)..];
            SpItem? item;
            if (tail == "root") item = root;
            else if (tail == "root/delta") return Delta(req, s, d, root, items);
            else if (tail.StartsWith("root:/")) item = items.FirstOrDefault(i => i.E.Rel == tail[6..].Trim('/', ':'));
            else
            {
                var parts = tail.Split('/');
                if (parts.Length is < 2 or > 3 || parts[0] != "items") return GraphError(400, "invalidRequest", "Invalid request");
                item = items.FirstOrDefault(i => i.Id == parts[1]);
                if (item != null && parts.Length == 3)
                {
                    if (parts[2] == "delta" && item.E.IsFolder) return Delta(req, s, d, item, items);
                    // File bytes are served directly with a MIME type guessed from the extension,
                    // unlike Graph, which answers /content with a 302 redirect to a
                    // pre-authenticated download URL.
                    if (parts[2] == "content" && !item.E.IsFolder) return Results.File(item.E.FullPath, Util.MimeOf(item.E.Name));
                    return GraphError(400, "invalidRequest", "Invalid request");
                }
            }
            return item == null ? GraphError(404, "itemNotFound", "The resource could not be found.") : Util.Json(ToJson(item, items));
        });
    }

    /// <summary>A drive item; the root folder is DIR/sharepoint itself (Rel "").</summary>
    private sealed record SpItem(string Id, Util.Entry E);

    private static List<SpItem> Items(StandInSettings s) =>
        Util.Scan(s, "sharepoint", includeRoot: true).Select(e => new SpItem(Util.StableId("01", e.Rel).ToUpperInvariant(), e)).ToList();

    private static bool InScope(SpItem i, SpItem scope) =>
        scope.E.Rel == "" || i.E.Rel == scope.E.Rel || i.E.Rel.StartsWith(scope.E.Rel + "/");

    private static JsonObject ToJson(SpItem i, List<SpItem> all)
    {
        var e = i.E;
        var parentRef = new JsonObject { ["driveId"] = DriveId, ["driveType"] = "documentLibrary" };
        if (e.ParentRel != null)
        {
            parentRef["id"] = all.First(p => p.E.Rel == e.ParentRel).Id;
            parentRef["path"] = $"/drives/{DriveId}/root:" + (e.ParentRel == "" ? "" : "/" + e.ParentRel);
        }
        var o = new JsonObject
        {
            ["id"] = i.Id, ["name"] = e.Rel == "" ? "root" : e.Name,
            ["webUrl"] = WebRoot + (e.Rel == "" ? "" : "/" + Uri.EscapeDataString(e.Rel).Replace("%2F", "/")),
            ["createdDateTime"] = Util.Iso(e.Created), ["lastModifiedDateTime"] = Util.Iso(e.Modified),
            ["fileSystemInfo"] = new JsonObject { ["createdDateTime"] = Util.Iso(e.Created), ["lastModifiedDateTime"] = Util.Iso(e.Modified) },
            ["parentReference"] = parentRef,
        };
        o["size"] = e.IsFolder ? all.Where(x => !x.E.IsFolder && InScope(x, i)).Sum(x => x.E.Size) : e.Size;
        if (e.IsFolder) o["folder"] = new JsonObject { ["childCount"] = all.Count(x => x.E.ParentRel == e.Rel) };
        else o["file"] = new JsonObject
        {
            ["mimeType"] = Util.MimeOf(e.Name),
            ["hashes"] = new JsonObject { ["sha1Hash"] = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(e.FullPath))) },
        };
        if (e.Rel == "") o["root"] = new JsonObject();
        return o;
    }

    /// <summary>
    /// Delta of a folder (all items under it, itself included). Without ?token= it returns every
    /// item; with a token, the items added or modified since that token and the removed ones as
    /// {"id","deleted":true,"file":{}|"folder":{}}. The token is "{unix ms}-{guid}": when its
    /// snapshot is unknown (stand-in restarted), changes are judged by the time alone and removals
    /// are not reported. Pages hold --page-size items, chained by @odata.nextLink; the last page
    /// carries @odata.deltaLink. Both links are absolute URLs on the stand-in.
    /// </summary>
    private static IResult Delta(HttpRequest req, StandInSettings s, DeltaState d, SpItem scope, List<SpItem> all)
    {
        var link = $"{req.Scheme}://{req.Host}{req.PathBase}{req.Path}";
        var (skip, ms) = (0, 0L);
        List<JsonObject> changes;
        string newToken, roundId = req.Query["round"].ToString(), token = req.Query["token"].ToString();
        if (roundId != "" ? !d.Rounds.ContainsKey(roundId) || !int.TryParse(req.Query["skip"], out skip)
                : token != "" && !long.TryParse(token.Split('-')[0], out ms))
            return GraphError(410, "resyncRequired", "Resync required. Replace any local items with the server's version.");
        if (roundId != "") (changes, newToken) = d.Rounds[roundId];
        else
        {
            var items = all.Where(i => InScope(i, scope)).ToList();
            if (token == "") changes = items.Select(i => ToJson(i, all)).ToList();
            else
            {
                var since = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
                d.Snapshots.TryGetValue(token, out var before);
                changes = items.Where(i => before == null
                        ? i.E.Modified > since
                        : !before.TryGetValue(i.Id, out var was) || was.Modified != i.E.Modified)
                    .Select(i => ToJson(i, all)).ToList();
                var ids = items.Select(i => i.Id).ToHashSet();
                // A removed item is sent with "deleted": true, unlike Graph, where deleted is a
                // facet object such as {"state":"deleted"}.
                foreach (var (id, was) in before ?? new())
                    if (!ids.Contains(id))
                        changes.Add(new JsonObject
                        {
                            ["id"] = id, ["deleted"] = true, [was.Folder ? "folder" : "file"] = new JsonObject(),
                            ["parentReference"] = new JsonObject { ["driveId"] = DriveId },
                        });
            }
            newToken = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}";
            d.Snapshots[newToken] = items.ToDictionary(i => i.Id, i => (i.E.IsFolder, i.E.Modified));
            if (changes.Count > s.PageSize)
            {
                roundId = Guid.NewGuid().ToString("N");
                d.Rounds[roundId] = (changes, newToken);
            }
        }
        var page = new JsonObject { ["value"] = new JsonArray(changes.Skip(skip).Take(s.PageSize).Select(c => c.DeepClone()).ToArray()) };
        if (skip + s.PageSize < changes.Count) page["@odata.nextLink"] = $"{link}?round={roundId}&skip={skip + s.PageSize}";
        else page["@odata.deltaLink"] = $"{link}?token={newToken}";
        return Util.Json(page);
    }

    private static IResult GraphError(int status, string code, string message) =>
        Util.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

    private static IResult AadError(int status, string error, int code, string description) =>
        Util.Json(new JsonObject
        {
            ["error"] = error, ["error_description"] = description, ["error_codes"] = new JsonArray(code),
            ["trace_id"] = Guid.NewGuid().ToString(),
        }, status);
}
