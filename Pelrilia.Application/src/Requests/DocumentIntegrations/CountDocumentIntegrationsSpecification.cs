/*
 * Builds a filter for counting all of a tenant's document integrations, active or not, optionally
 * narrowed to one operator.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class CountDocumentIntegrationsSpecification : Specification<DocumentIntegration>
{
    public CountDocumentIntegrationsSpecification(string tenant, Guid? operatorId = null)
    {
        // Integrations without an operator are left out of the count.
        Query.Where(di => di.TenantId == tenant && di.Operator != null);
        
        if (operatorId.HasValue)
        {
            Query.Where(di => di.OperatorId == operatorId.Value);
        }
    }
}
