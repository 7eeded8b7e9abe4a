/*
 * Specification for one tenant's sync logs whose StartedAt lies between startDate and endDate,
 * with both ends included, newest first, capped at take rows.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

public class GetSyncLogsInRangeForDashboardSpecification : Specification<DocumentSyncLog>
{
    public GetSyncLogsInRangeForDashboardSpecification(string tenant, DateTime startDate, DateTime endDate, int take = 15000)
    {
        // The sort runs before Take, so when the range holds more than take rows (15000 by
        // default), the oldest ones are the ones dropped.
        Query
            .Where(sl => sl.TenantId == tenant 
                      && sl.StartedAt >= startDate 
                      && sl.StartedAt <= endDate)
            .OrderByDescending(sl => sl.StartedAt)
            .Take(take);
    }
}
