using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Especificación para obtener logs fallidos en un rango de fechas
/// Filtra por tenant
/// </summary>
public class GetFailedSyncLogsInRangeSpecification : Specification<DocumentSyncLog>
{
    /// <summary>
    /// Status is matched on the exact string "Failed", so a change in case or spelling drops rows.
    /// There is no ordering and no cap.
    /// </summary>
    public GetFailedSyncLogsInRangeSpecification(string tenant, DateTime startDate, DateTime endDate)
    {
        Query
            .Where(sl => sl.TenantId == tenant 
                      && sl.StartedAt >= startDate 
                      && sl.StartedAt <= endDate
                      && sl.Status == "Failed")
            .Include(sl => sl.Integration);
    }
}
