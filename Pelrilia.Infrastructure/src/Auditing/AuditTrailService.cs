/*
 * Turns stored audit rows into filtered, sorted pages and detail views. Filtering, sorting and
 * paging run in the database. ToDtosAsync then adds user names from one lookup query, a relative
 * age, a readable key and per-property changes parsed from the JSON columns. It also lists the
 * distinct table names and types, and returns a user's full history mapped with Mapster.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Auditing;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Infrastructure.Persistence.Context;

namespace Pelrilia.Infrastructure.Auditing;

/// <summary>
/// Reads the Trail rows that BaseDbContext writes (of the current tenant). Values of properties
/// whose names look secret are shown masked.
/// </summary>
public class AuditTrailService : IAuditTrailService, IAuditService
{
    /// <summary>
    /// These words match as case-insensitive substrings of property names, so PasswordHash,
    /// refreshToken and EncryptedApiKey are all masked.
    /// </summary>
    private static readonly string[] SensitiveWords = ["Password", "Secret", "Token", "ApiKey", "Credential"];
    private readonly ApplicationDbContext _db;

    public AuditTrailService(ApplicationDbContext db) => _db = db;

    public async Task<PaginationResponse<AuditTrailDto>> GetAuditTrailsAsync(AuditTrailFilterRequest request, CancellationToken cancellationToken = default)
    {
        var query = _db.AuditTrails.AsQueryable();
        if (!string.IsNullOrEmpty(request.TableName))
            query = query.Where(t => t.TableName == request.TableName);
        // UserId arrives as text, and an empty or unparsable value drops the user filter instead
        // of failing.
        if (Guid.TryParse(request.UserId, out var userId))
            query = query.Where(t => t.UserId == userId);
        // Both date bounds are inclusive.
        if (request.StartDate.HasValue)
            query = query.Where(t => t.DateTime >= request.StartDate.Value);
        if (request.EndDate.HasValue)
            query = query.Where(t => t.DateTime <= request.EndDate.Value);
        // The search runs over the raw JSON text of the old and new values, so a term also matches
        // the property names inside it.
        if (!string.IsNullOrEmpty(request.SearchTerm))
            query = query.Where(t => t.TableName!.Contains(request.SearchTerm) || t.PrimaryKey!.Contains(request.SearchTerm)
                || t.OldValues!.Contains(request.SearchTerm) || t.NewValues!.Contains(request.SearchTerm));

        // SortBy is compared in lower case, so TableName and tablename both sort by table, and any
        // other value sorts by DateTime.
        Expression<Func<Trail, object?>> key = request.SortBy.ToLowerInvariant() switch
        {
            "tablename" => t => t.TableName,
            "type" => t => t.Type,
            _ => t => t.DateTime
        };
        // The total is counted before paging, so it covers every matching row, not just the page.
        var count = await query.CountAsync(cancellationToken);
        // Page 3 with a page size of 20 skips 40 rows and takes the next 20.
        var trails = await (request.SortDescending ? query.OrderByDescending(key) : query.OrderBy(key))
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToListAsync(cancellationToken);
        return new(await ToDtosAsync(trails, cancellationToken), count, request.PageNumber, request.PageSize);
    }

    public async Task<AuditTrailDto?> GetAuditTrailDetailsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var trail = await _db.AuditTrails.FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
        return trail is null ? null : (await ToDtosAsync([trail], cancellationToken))[0];
    }

    public Task<List<string>> GetAuditTablesAsync(CancellationToken cancellationToken = default) =>
        _db.AuditTrails.Where(t => t.TableName != null).Select(t => t.TableName!).Distinct().OrderBy(n => n).ToListAsync(cancellationToken);

    public Task<List<string>> GetAuditTypesAsync(CancellationToken cancellationToken = default) =>
        _db.AuditTrails.Where(t => t.Type != null).Select(t => t.Type!).Distinct().OrderBy(n => n).ToListAsync(cancellationToken);

    /// <summary>
    /// Unpaged and without a cancellation token, this returns every trail of the user, newest
    /// first, mapped by Mapster.
    /// </summary>
    public async Task<List<AuditDto>> GetUserTrailsAsync(Guid userId) =>
        (await _db.AuditTrails.Where(t => t.UserId == userId).OrderByDescending(t => t.DateTime).ToListAsync())
            .Adapt<List<AuditDto>>();

    private async Task<List<AuditTrailDto>> ToDtosAsync(List<Trail> trails, CancellationToken cancellationToken)
    {
        // User ids are compared as strings against Users.Id, and a user that is not found leaves
        // UserName null.
        var userIds = trails.Select(t => t.UserId.ToString()).Distinct().ToList();
        var userNames = await _db.Users.Where(u => userIds.Contains(u.Id))
            .Select(u => new { u.Id, u.UserName })
            .ToDictionaryAsync(u => u.Id, u => u.UserName, cancellationToken);

        // PrimaryKeyDisplay joins the key's values, so {"Id":5} shows as 5 and the two-column key
        // {"A":1,"B":2} shows as 1, 2.
        return trails.Select(t => new AuditTrailDto
        {
            Id = t.Id,
            UserId = t.UserId,
            UserName = userNames.GetValueOrDefault(t.UserId.ToString()),
            Type = t.Type,
            TableName = t.TableName,
            DateTime = t.DateTime,
            TimeAgo = TimeAgo(t.DateTime),
            Changes = Changes(t),
            PrimaryKey = t.PrimaryKey,
            PrimaryKeyDisplay = string.Join(", ", Values(t.PrimaryKey).Values.Select(Text))
        }).ToList();
    }

    private static List<AuditChangeDto> Changes(Trail trail)
    {
        var oldValues = Values(trail.OldValues);
        var newValues = Values(trail.NewValues);
        // The key union keeps properties that appear on only one side: an added value has a null
        // OldValue and a removed one has a null NewValue.
        return oldValues.Keys.Union(newValues.Keys).Select(name =>
        {
            bool sensitive = SensitiveWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
            string? oldValue = oldValues.TryGetValue(name, out var o) ? Text(o) : null;
            string? newValue = newValues.TryGetValue(name, out var n) ? Text(n) : null;
            // Sensitive values are dropped from OldValue and NewValue, and the display fields show
            // *** only where a value existed, so a null stays null. PropertyDisplayName puts a
            // space before a capital that follows a lowercase letter or digit: CreatedOn becomes
            // Created On and UserID becomes User ID.
            return new AuditChangeDto
            {
                PropertyName = name,
                PropertyDisplayName = Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " "),
                OldValue = sensitive ? null : oldValue,
                NewValue = sensitive ? null : newValue,
                OldValueDisplay = sensitive && oldValue is not null ? "***" : oldValue,
                NewValueDisplay = sensitive && newValue is not null ? "***" : newValue,
                IsSensitive = sensitive
            };
        }).ToList();
    }

    private static Dictionary<string, JsonElement> Values(string? json) =>
        string.IsNullOrEmpty(json) ? new() : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

    /// <summary>
    /// A JSON null becomes a C# null, and strings come back without their quotes.
    /// </summary>
    private static string? Text(JsonElement value) => value.ValueKind == JsonValueKind.Null ? null : value.ToString();

    /// <summary>
    /// Each unit is truncated, so 90 minutes gives "1 hours ago" and 45 seconds gives "just now". A
    /// time in the future also gives "just now".
    /// </summary>
    private static string TimeAgo(DateTime at)
    {
        var age = DateTime.UtcNow - at;
        return age.TotalMinutes < 1 ? "just now"
            : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} minutes ago"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours} hours ago"
            : $"{(int)age.TotalDays} days ago";
    }
}
