using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Specification to query total sync logs count in a date range
/// Filters by tenant
/// </summary>
public class GetSyncLogsCountInRangeSpecification : Specification<DocumentSyncLog>
{
    /// <summary>
    /// Every status is counted within the inclusive range. Subtracting the success count from this
    /// total gives the runs that did not succeed.
    /// </summary>
    public GetSyncLogsCountInRangeSpecification(string tenant, DateTime startDate, DateTime endDate)
    {
        Query
            .Where(sl => sl.TenantId == tenant &&
                        sl.StartedAt >= startDate &&
                        sl.StartedAt <= endDate);
    }
}
