/*
 * Builds a filter for counting a tenant's integrations that have failed to sync, optionally
 * narrowed to one operator.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class CountFailedDocumentIntegrationsSpecification : Specification<DocumentIntegration>
{
    public CountFailedDocumentIntegrationsSpecification(string tenant, Guid? operatorId = null)
    {
        // A single failed attempt is enough; an integration with FailedSyncAttempts of 0 is not
        // counted.
        Query.Where(di => di.TenantId == tenant && di.FailedSyncAttempts > 0 && di.Operator != null);
        
        if (operatorId.HasValue)
        {
            Query.Where(di => di.OperatorId == operatorId.Value);
        }
    }
}
