using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Specification to query failed sync logs for dashboard
/// Bounded by take parameter to prevent memory spikes
/// </summary>
public class GetFailedSyncLogsInRangeForDashboardSpecification : Specification<DocumentSyncLog>
{
    /// <summary>
    /// Matches the exact "Failed" status within an inclusive range. Results are newest first and
    /// capped at 100 by default, so this suits short lists rather than totals.
    /// </summary>
    public GetFailedSyncLogsInRangeForDashboardSpecification(string tenant, DateTime startDate, DateTime endDate, int take = 100)
    {
        Query
            .Where(sl => sl.TenantId == tenant 
                      && sl.StartedAt >= startDate 
                      && sl.StartedAt <= endDate
                      && sl.Status == "Failed")
            .OrderByDescending(sl => sl.StartedAt)
            .Take(take);
    }
}
