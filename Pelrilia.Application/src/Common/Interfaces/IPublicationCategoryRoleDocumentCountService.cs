using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Computes per-category document counts for a role, matching the same scoping rules
/// used by publication category APIs.
/// </summary>
public interface IPublicationCategoryRoleDocumentCountService : IScopedService
{
    /// <summary>
    /// Returns a count for each requested category id. tenantId limits which documents are counted.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, int>> GetDocumentCountsByCategoryAsync(
        Guid operatorId,
        string? roleId,
        IReadOnlyCollection<Guid> publicationCategoryIds,
        string tenantId,
        CancellationToken cancellationToken = default);
}
