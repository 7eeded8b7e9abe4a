/*
 * Selects active integrations that have an operator, optionally narrowed by tenant and operator;
 * each added Where is combined with the earlier ones as an AND.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get all active document integrations with optional filtering
/// </summary>
public class GetAllActiveIntegrationsSpecification : Specification<DocumentIntegration>
{
    public GetAllActiveIntegrationsSpecification(string? tenant = null, Guid? operatorId = null)
    {
        Query.Where(i => i.IsActive && i.Operator != null);

        // A null, empty or whitespace tenant adds no tenant condition.
        if (!string.IsNullOrWhiteSpace(tenant))
        {
            Query.Where(i => i.TenantId == tenant);
        }

        if (operatorId.HasValue)
        {
            Query.Where(i => i.OperatorId == operatorId.Value);
        }
    }
}
