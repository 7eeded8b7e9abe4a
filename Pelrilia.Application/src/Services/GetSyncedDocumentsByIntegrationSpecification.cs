using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Services;

/// <summary>
///     Specification to find synced documents by integration ID.
/// </summary>
public class GetSyncedDocumentsByIntegrationSpecification : Specification<SyncedDocument>
{
    /// <summary>
    /// Returns every synced document of the integration, unpaged and in no set order.
    /// </summary>
    public GetSyncedDocumentsByIntegrationSpecification(Guid integrationId)
    {
        Query.Where(d => d.IntegrationId == integrationId);
    }
}
