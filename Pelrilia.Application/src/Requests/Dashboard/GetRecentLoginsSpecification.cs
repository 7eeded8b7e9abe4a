using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener logins recientes (últimas 24h o similar)
/// Filtra por tenant
/// </summary>
public class GetRecentLoginsSpecification : Specification<Domain.Schema.LoginHistory>
{
    /// <summary>
    /// Same filter as the 30-day spec but with a smaller default cap of 5000. Newest first, so
    /// truncation drops the oldest logins.
    /// </summary>
    public GetRecentLoginsSpecification(string tenant, DateTime sinceDate, int take = 5000)
    {
        Query
            .Where(lh => lh.TenantId == tenant && lh.LoginAt >= sinceDate && lh.IsSuccess)
            .OrderByDescending(lh => lh.LoginAt)
            .Take(take); // Limitar resultados para evitar memory spikes
    }
}
