using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener todos los operadores activos
/// Filtra por tenant
/// </summary>
public class GetAllActiveOperatorsSpecification : Specification<Operator>
{
    /// <summary>
    /// Only operators flagged active for the tenant. There is no ordering and no cap.
    /// </summary>
    public GetAllActiveOperatorsSpecification(string tenant)
    {
        Query
            .Where(o => o.TenantId == tenant && o.IsActive);
    }
}
