namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Document counts per publication category for documents that are integration-scoped, have a publication category,
/// and are linked to a platform role visible to the authenticated user's role (single role), scoped by tenant.
/// Used when listing publication categories that are not tied to a specific integration.
/// </summary>
public interface IPublicationCategoryRoleDocumentCountService
{
    /// <summary>
    /// Returns counts keyed by publication category id for documents visible to <paramref name="roleId"/>,
    /// bounded to <paramref name="publicationCategoryIds"/>, integrations owned by <paramref name="operatorId"/> (integration EF filters still apply).
    /// </summary>
    Task<IReadOnlyDictionary<Guid, int>> GetDocumentCountsByCategoryAsync(
        Guid operatorId,
        string? roleId,
        IReadOnlyCollection<Guid> publicationCategoryIds,
        string tenantId,
        CancellationToken cancellationToken = default);
}
