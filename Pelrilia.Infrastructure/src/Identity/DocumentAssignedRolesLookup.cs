/*
 * Looks up, per tenant, which documents a role can access and which roles are linked to given
 * documents, reading role-document access rows without change tracking. The reverse lookup joins
 * those rows to roles, groups them by document, drops repeated roles and sorts each list by name,
 * with Map choosing the shown name.
 */
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Roles;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Infrastructure.Persistence.Context;

namespace Pelrilia.Infrastructure.Identity;

internal sealed class DocumentAssignedRolesLookup(ApplicationDbContext db) : IDocumentAssignedRolesLookup, IScopedService
{
    public async Task<HashSet<Guid>> GetDocumentIdsForRoleAsync(string roleId, string tenantId, CancellationToken cancellationToken = default)
    {
        // A blank role id or empty tenant id returns an empty set without querying.
        if (string.IsNullOrWhiteSpace(roleId) || string.IsNullOrEmpty(tenantId))
        {
            return [];
        }

        return (await db.RoleDocumentAccesses.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.RoleId == roleId)
            .Select(a => a.DocumentId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false))
            .ToHashSet();
    }

    public async Task<Dictionary<Guid, List<DocumentAssignedRoleDto>>> GetRolesByDocumentIdsAsync(
        IReadOnlyCollection<Guid> documentIds,
        string tenantId,
        CancellationToken cancellationToken = default)
    {
        // Empty input or an empty tenant id returns an empty dictionary without querying;
        // documents with no link rows are simply absent from the result.
        if (documentIds.Count == 0 || string.IsNullOrEmpty(tenantId))
        {
            return [];
        }

        // Deduplicating first keeps repeated ids out of the list that Contains sends to the
        // database.
        var distinctDocIds = documentIds.Distinct().ToList();
        var pairs = await (
            from link in db.RoleDocumentAccesses.AsNoTracking()
                .Where(a => a.TenantId == tenantId && distinctDocIds.Contains(a.DocumentId))
            join role in db.Roles.AsNoTracking()
                on link.RoleId equals role.Id
            select new { link.DocumentId, Role = role })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return pairs
            .GroupBy(x => x.DocumentId)
            .ToDictionary(
                g => g.Key,
                g => g
                    .Select(x => Map(x.Role))
                    .GroupBy(d => d.Id, StringComparer.Ordinal)
                    .Select(grp => grp.First())
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList());
    }

    /// <summary>
    /// Roles without an operator id show their identity name (empty if null) and leave IdentityName
    /// null; operator roles show the label from GetUserFacingLabel and keep the identity name
    /// separately.
    /// </summary>
    private static DocumentAssignedRoleDto Map(ApplicationRole r)
    {
        var identityName = r.Name ?? string.Empty;
        var label = OperatorRoleNames.GetUserFacingLabel(r.OperatorId, r.Name, r.DisplayName);

        return new DocumentAssignedRoleDto
        {
            Id = r.Id,
            Name = r.OperatorId is null ? identityName : label,
            IdentityName = r.OperatorId is null ? null : identityName
        };
    }
}
