using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener operadores por sus IDs
/// Filtra por tenant
/// </summary>
public class GetOperatorsByIdsSpecification : Specification<Operator>
{
    /// <summary>
    /// IDs outside the tenant are dropped. An empty list yields nothing, and duplicate IDs do not
    /// duplicate rows.
    /// </summary>
    public GetOperatorsByIdsSpecification(string tenant, List<Guid> operatorIds)
    {
        Query
            .Where(o => o.TenantId == tenant && operatorIds.Contains(o.Id));
    }
}
