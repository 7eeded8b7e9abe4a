using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener todas las integraciones activas
/// Filtra por tenant
/// </summary>
public class GetAllActiveIntegrationsSpecification : Specification<DocumentIntegration>
{
    /// <summary>
    /// Only active integrations for the tenant, with their Operator loaded eagerly. There is no
    /// cap.
    /// </summary>
    public GetAllActiveIntegrationsSpecification(string tenant)
    {
        Query
            .Where(i => i.TenantId == tenant && i.IsActive)
            .Include(i => i.Operator);
    }
}
