/*
 * Selects a tenant's sync logs started at or after sinceDate, with their integrations, optionally
 * only those whose integration belongs to one operator.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetRecentSyncLogsSpecification : Specification<DocumentSyncLog>
{
    public GetRecentSyncLogsSpecification(string tenant, DateTime sinceDate, Guid? operatorId = null)
    {
        Query.Where(sl => sl.TenantId == tenant && sl.StartedAt >= sinceDate)
             .Include(sl => sl.Integration);

        if (operatorId.HasValue)
        {
            // When filtering by operator, logs without an integration are excluded.
            Query.Where(sl => sl.Integration != null && sl.Integration.OperatorId == operatorId.Value);
        }
    }
}
