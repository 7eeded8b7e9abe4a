using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Dashboard;

/// <summary>
/// Specification to query successful sync logs count in a date range
/// Filters by tenant
/// </summary>
public class GetSyncLogsSuccessInRangeSpecification : Specification<DocumentSyncLog>
{
    /// <summary>
    /// Exact "Success" status within an inclusive range. Runs in any other state are counted
    /// neither here nor as failures.
    /// </summary>
    public GetSyncLogsSuccessInRangeSpecification(string tenant, DateTime startDate, DateTime endDate)
    {
        Query
            .Where(sl => sl.TenantId == tenant &&
                        sl.Status == "Success" &&
                        sl.StartedAt >= startDate &&
                        sl.StartedAt <= endDate);
    }
}
