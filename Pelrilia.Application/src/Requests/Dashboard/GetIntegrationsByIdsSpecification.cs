using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener integraciones por sus IDs
/// Filtra por tenant
/// </summary>
public class GetIntegrationsByIdsSpecification : Specification<DocumentIntegration>
{
    /// <summary>
    /// Always scoped to the tenant, so IDs belonging to another tenant are silently left out. An
    /// empty list returns no rows.
    /// </summary>
    public GetIntegrationsByIdsSpecification(string tenant, List<Guid> integrationIds)
    {
        Query
            .Where(i => i.TenantId == tenant && integrationIds.Contains(i.Id))
            .Include(i => i.Operator);
    }
}
