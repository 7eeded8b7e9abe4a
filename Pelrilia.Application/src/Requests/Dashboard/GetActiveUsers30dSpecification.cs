using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para contar usuarios únicos activos en los últimos 30 días
/// Filtra por tenant
/// </summary>
public class GetActiveUsers30dSpecification : Specification<Domain.Schema.LoginHistory>
{
    /// <summary>
    /// Counts only successful logins at or after sinceDate. Newest first, so when take cuts the
    /// list it is the oldest logins that are dropped.
    /// </summary>
    public GetActiveUsers30dSpecification(string tenant, DateTime sinceDate, int take = 10000)
    {
        Query
            .Where(lh => lh.TenantId == tenant && lh.LoginAt >= sinceDate && lh.IsSuccess)
            .OrderByDescending(lh => lh.LoginAt)
            .Take(take); // Limitar resultados para evitar memory spikes
    }
}
