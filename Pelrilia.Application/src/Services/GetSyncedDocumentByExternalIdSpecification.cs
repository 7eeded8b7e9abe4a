using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Services;

/// <summary>
///     Specification to find a synced document by integration ID and external document ID.
/// </summary>
public class GetSyncedDocumentByExternalIdSpecification : Specification<SyncedDocument>
{
    /// <summary>
    /// Matches on both integration and external id, because the same external id may occur under
    /// different integrations.
    /// </summary>
    public GetSyncedDocumentByExternalIdSpecification(Guid integrationId, string externalId)
    {
        Query.Where(d => d.IntegrationId == integrationId && d.ExternalDocumentId == externalId);
    }
}
