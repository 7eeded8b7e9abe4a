/*
 * Builds a filter for counting a tenant's active document integrations, optionally narrowed to one
 * operator.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class CountActiveDocumentIntegrationsSpecification : Specification<DocumentIntegration>
{
    public CountActiveDocumentIntegrationsSpecification(string tenant, Guid? operatorId = null)
    {
        // Integrations without an operator are excluded, as are inactive ones.
        Query.Where(di => di.TenantId == tenant && di.IsActive && di.Operator != null);
        
        if (operatorId.HasValue)
        {
            // Ardalis joins a second Where to the first with AND.
            Query.Where(di => di.OperatorId == operatorId.Value);
        }
    }
}
