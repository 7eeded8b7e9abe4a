/*
 * Counts the non-deleted synced documents per publication category that a given role can access
 * within a tenant, keeping only documents whose integration belongs to the given operator. Role
 * access rows are joined to documents and filtered by tenant and category. Integrations are then
 * joined, and the rows are grouped by category and counted in the database.
 */
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Infrastructure.Persistence.Context;

namespace Pelrilia.Infrastructure.Persistence;

internal sealed class PublicationCategoryRoleDocumentCountService : IPublicationCategoryRoleDocumentCountService, IScopedService
{
    private readonly ApplicationDbContext _db;

    public PublicationCategoryRoleDocumentCountService(ApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyDictionary<Guid, int>> GetDocumentCountsByCategoryAsync(
        Guid operatorId,
        string? roleId,
        IReadOnlyCollection<Guid> publicationCategoryIds,
        string tenantId,
        CancellationToken cancellationToken = default)
    {
        // An empty category list returns an empty dictionary without querying.
        if (publicationCategoryIds.Count == 0)
            return new Dictionary<Guid, int>();

        // A caller's HashSet is reused as is; any other collection is copied once, and its
        // Contains becomes a membership test in the query.
        var categorySet = publicationCategoryIds is HashSet<Guid> hs ? hs : publicationCategoryIds.ToHashSet();

        var visibleDocs = _db.RoleDocumentAccesses
            .AsNoTracking()
            .Where(r => r.RoleId == roleId && r.TenantId == tenantId)
            .Join(
                _db.SyncedDocuments.AsNoTracking(),
                r => r.DocumentId,
                d => d.Id,
                (_, d) => d)
            .Where(d => d.TenantId == tenantId
                        && !d.IsDeleted
                        && d.PublicationCategoryId != null
                        && categorySet.Contains(d.PublicationCategoryId.Value));

        // Categories with no matching documents get no key, rather than a zero count.
        var counts = await visibleDocs
            .Join(
                _db.DocumentIntegrations.AsNoTracking(),
                d => d.IntegrationId,
                i => i.Id,
                (d, i) => new { d, i })
            .Where(x => x.i.OperatorId == operatorId)
            .GroupBy(x => x.d.PublicationCategoryId!.Value)
            .Select(g => new { CategoryId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Keys are unique because they come from the grouping.
        return counts.ToDictionary(x => x.CategoryId, x => x.Count);
    }
}
