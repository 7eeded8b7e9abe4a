using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Specification to query recent sync logs (last N days) optimized for dashboard performance
/// Bounded by take parameter to prevent memory spikes
/// </summary>
public class GetRecentSyncLogsForDashboardSpecification : Specification<DocumentSyncLog>
{
    /// <summary>
    /// Only a lower bound is applied, so anything after sinceDate counts. Results are newest first
    /// and capped at 4000 by default.
    /// </summary>
    public GetRecentSyncLogsForDashboardSpecification(string tenant, DateTime sinceDate, int take = 4000)
    {
        Query
            .Where(sl => sl.TenantId == tenant && sl.StartedAt >= sinceDate)
            .OrderByDescending(sl => sl.StartedAt)
            .Take(take);
    }
}
