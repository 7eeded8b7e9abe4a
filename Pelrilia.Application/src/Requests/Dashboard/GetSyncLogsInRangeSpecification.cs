using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener logs de sync en un rango de fechas
/// Filtra por tenant
/// </summary>
public class GetSyncLogsInRangeSpecification : Specification<DocumentSyncLog>
{
    /// <summary>
    /// Both ends are inclusive, unlike the login range spec. Integration is loaded eagerly and
    /// there is no cap, so the whole range is returned.
    /// </summary>
    public GetSyncLogsInRangeSpecification(string tenant, DateTime startDate, DateTime endDate)
    {
        Query
            .Include(sl => sl.Integration)
            .Where(sl => sl.TenantId == tenant 
                      && sl.StartedAt >= startDate 
                      && sl.StartedAt <= endDate)
            .OrderByDescending(sl => sl.StartedAt);
    }
}
