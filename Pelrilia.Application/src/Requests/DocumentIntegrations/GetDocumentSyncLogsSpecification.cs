/*
 * Selects one integration's sync logs within a tenant from a GetDocumentIntegrationSyncLogsQuery,
 * with optional status and start-time filters, loading each log's integration and ordering newest
 * first without paging.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentSyncLogsSpecification : Specification<DocumentSyncLog>
{
    public GetDocumentSyncLogsSpecification(GetDocumentIntegrationSyncLogsQuery request, string tenant)
    {
        Query.Where(sl => sl.IntegrationId == request.IntegrationId && sl.TenantId == tenant)
              .Include(sl => sl.Integration);

        if (!string.IsNullOrWhiteSpace(request.Status))
        {
            // Status must match exactly; blank or whitespace status skips this filter.
            Query.Where(sl => sl.Status == request.Status);
        }

        if (request.StartDate.HasValue)
        {
            Query.Where(sl => sl.StartedAt >= request.StartDate.Value);
        }

        if (request.EndDate.HasValue)
        {
            // The end bound is inclusive, like the start bound above.
            Query.Where(sl => sl.StartedAt <= request.EndDate.Value);
        }

        Query.OrderByDescending(sl => sl.StartedAt);
    }
}
