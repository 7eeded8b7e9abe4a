using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get active document integration by operator
/// </summary>
public class GetActiveIntegrationByOperatorSpecification : Specification<DocumentIntegration>
{
    public GetActiveIntegrationByOperatorSpecification(Guid operatorId, string tenant)
    {
        // Returns every active integration for the operator; nothing here limits it to one, so
        // callers taking the first get whichever comes first.
        Query.Where(di => di.OperatorId == operatorId && di.TenantId == tenant && di.IsActive);
    }
}
