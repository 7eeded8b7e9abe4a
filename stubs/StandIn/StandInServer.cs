// Stands in for nothing itself: the shared plumbing of the stand-in server. It reads the settings,
// keeps the bearer tokens the stand-in token endpoints issued, and maps every stand-in's routes.
// Program.cs describes usage, settings and the data folder.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace StandIn;

public sealed record StandInSettings(
    string DataDir,
    string MicrosoftSecret,
    string ClickHelpLogin,
    string ClickHelpKey,
    string JotformKey,
    int PageSize,
    int ClickHelpExportMs);

public static class StandInServer
{
    /// <summary>Builds the app from command-line style args; the caller runs or starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var c = builder.Configuration;
        var data = c["data"] ?? throw new ArgumentException("--data DIR is required");
        var settings = new StandInSettings(
            Path.GetFullPath(data),
            c["microsoft-secret"] ?? "sp-secret",
            c["clickhelp-login"] ?? "api-user",
            c["clickhelp-key"] ?? "ch-key",
            c["jotform-key"] ?? "jf-key",
            int.Parse(c["page-size"] ?? "100", CultureInfo.InvariantCulture),
            int.Parse(c["clickhelp-export-ms"] ?? "0", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(settings.DataDir);

        var app = builder.Build();
        var tokens = new Tokens();
        GoogleStandIn.Map(app, settings, tokens);
        MicrosoftStandIn.Map(app, settings, tokens);
        ClickHelpStandIn.Map(app, settings);
        JotformStandIn.Map(app, settings);
        FcmStandIn.Map(app, settings, tokens);
        return app;
    }
}

/// <summary>Access tokens issued by /google/token and /microsoft/.../token, kept in memory.</summary>
public sealed class Tokens
{
    public const int LifetimeSeconds = 3599;
    private readonly ConcurrentDictionary<string, (string Kind, string Subject, DateTimeOffset Expires)> _issued = new();

    public string Issue(string kind, string subject)
    {
        var token = (kind == "google" ? "ya29.standin-" : "standin-ms-") + Guid.NewGuid().ToString("N");
        _issued[token] = (kind, subject, DateTimeOffset.UtcNow.AddSeconds(LifetimeSeconds));
        return token;
    }

    /// <summary>The subject of a live token of this kind from "Authorization: Bearer x", else null.</summary>
    public string? Check(HttpRequest request, string kind)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && _issued.TryGetValue(header[7..].Trim(), out var t)
            && t.Kind == kind && t.Expires > DateTimeOffset.UtcNow ? t.Subject : null;
    }
}

/// <summary>Small helpers shared by the stand-ins.</summary>
public static class Util
{
    private static readonly FileExtensionContentTypeProvider Mime = new();
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(JsonNode node, int status = 200) =>
        Results.Content(node.ToJsonString(Relaxed), "application/json; charset=utf-8", Encoding.UTF8, status);
    public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    public static string MimeOf(string name) => Mime.TryGetContentType(name, out var type) ? type : "application/octet-stream";
    public static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
    public static string StableId(string prefix, string relPath) => prefix + Hex(SHA1.HashData(Encoding.UTF8.GetBytes(relPath)))[..24];

    /// <summary>Non-empty, trimmed lines of DIR/relPath, read fresh on each call; empty if absent.</summary>
    public static HashSet<string> Lines(StandInSettings s, string relPath)
    {
        var path = Path.Combine(s.DataDir, relPath);
        return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet() : new();
    }

    /// <summary>One entry of a data folder (drive/ or sharepoint/); Rel uses '/' and is "" for the folder itself.</summary>
    public sealed record Entry(string Rel, string Name, string? ParentRel, bool IsFolder, string FullPath,
        long Size, DateTime Modified, DateTime Created);

    /// <summary>Every file and sub-folder under DIR/folder (created if missing) by path; with the folder itself when asked.</summary>
    public static List<Entry> Scan(StandInSettings s, string folder, bool includeRoot)
    {
        var root = Directory.CreateDirectory(Path.Combine(s.DataDir, folder));
        return root.EnumerateFileSystemInfos("*", SearchOption.AllDirectories).Prepend(root).Skip(includeRoot ? 0 : 1)
            .Select(info =>
            {
                var rel = Path.GetRelativePath(root.FullName, info.FullName).Replace('\\', '/');
                if (rel == ".") rel = "";
                var slash = rel.LastIndexOf('/');
                var created = info.CreationTimeUtc < info.LastWriteTimeUtc ? info.CreationTimeUtc : info.LastWriteTimeUtc;
                return new Entry(rel, info.Name, rel == "" ? null : slash < 0 ? "" : rel[..slash], info is DirectoryInfo,
                    info.FullName, info is FileInfo f ? f.Length : 0, info.LastWriteTimeUtc, created);
            })
            .OrderBy(e => e.Rel, StringComparer.Ordinal).ToList();
    }
}
