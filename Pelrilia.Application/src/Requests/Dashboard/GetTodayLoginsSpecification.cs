using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener logins de hoy
/// Filtra por tenant
/// </summary>
public class GetTodayLoginsSpecification : Specification<Domain.Schema.LoginHistory>
{
    /// <summary>
    /// todayStart must already be the start of the day in whatever zone the caller wants. This spec
    /// applies no upper bound, so later logins are included too.
    /// </summary>
    public GetTodayLoginsSpecification(string tenant, DateTime todayStart, int take = 5000)
    {
        Query
            .Where(lh => lh.TenantId == tenant && lh.LoginAt >= todayStart && lh.IsSuccess)
            .OrderByDescending(lh => lh.LoginAt)
            .Take(take); // Limitar resultados para evitar memory spikes
    }
}
