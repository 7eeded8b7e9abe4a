using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para contar usuarios únicos activos en un rango de fechas arbitrario
/// Filtra por tenant
/// </summary>
public class GetActiveUsersInRangeSpecification : Specification<Domain.Schema.LoginHistory>
{
    /// <summary>
    /// Half-open range: startDate is included and endDate is excluded. That lets back-to-back
    /// ranges share a boundary without counting a login twice. Only successful logins count.
    /// </summary>
    public GetActiveUsersInRangeSpecification(string tenant, DateTime startDate, DateTime endDate, int take = 10000)
    {
        Query
            .Where(lh => lh.TenantId == tenant 
                      && lh.LoginAt >= startDate 
                      && lh.LoginAt < endDate 
                      && lh.IsSuccess)
            .OrderByDescending(lh => lh.LoginAt)
            .Take(take); // Limitar resultados para evitar memory spikes
    }
}
