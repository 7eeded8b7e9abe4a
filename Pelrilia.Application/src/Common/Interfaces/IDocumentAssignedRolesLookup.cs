using Pelrilia.Application.Dto;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Resolves Identity role assignments for documents, scoped to the current tenant via the schema context.
/// </summary>
public interface IDocumentAssignedRolesLookup : IScopedService
{
    /// <summary>
    /// Loads role assignments for the given documents. Only entities linked to the specified tenant are included.
    /// </summary>
    Task<Dictionary<Guid, List<DocumentAssignedRoleDto>>> GetRolesByDocumentIdsAsync(
        IReadOnlyCollection<Guid> documentIds,
        string tenantId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns document IDs that are assigned to the specified role (restricted to the given tenant).
    /// </summary>
    Task<HashSet<Guid>> GetDocumentIdsForRoleAsync(
        string roleId,
        string tenantId,
        CancellationToken cancellationToken = default);
}
