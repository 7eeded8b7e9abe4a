/*
 * Selects one integration's sync logs within a tenant, loads each log's integration, applies
 * optional status and start-time bounds, and returns them newest first, one page at a time.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationSyncLogsSpecification : Specification<DocumentSyncLog>
{
    /// <summary>
    /// Parameter form of the log query, one page of pageSize logs.
    /// </summary>
    public GetDocumentIntegrationSyncLogsSpecification(Guid integrationId, int pageNumber, int pageSize, string? status, DateTime? startDate, DateTime? endDate, string tenant)
    {
        Query.Where(sl => sl.IntegrationId == integrationId && sl.TenantId == tenant)
             .Include(sl => sl.Integration);

        if (!string.IsNullOrWhiteSpace(status))
        {
            Query.Where(sl => sl.Status == status);
        }

        if (startDate.HasValue)
        {
            // Both bounds are inclusive, so a log started exactly at either date is kept.
            Query.Where(sl => sl.StartedAt >= startDate.Value);
        }

        if (endDate.HasValue)
        {
            Query.Where(sl => sl.StartedAt <= endDate.Value);
        }

        Query.OrderByDescending(sl => sl.StartedAt);
        // Skip covers the pages before the requested one: page 3 of size 20 skips 40 logs and
        // takes logs 41 to 60.
        Query.Skip((pageNumber - 1) * pageSize).Take(pageSize);
    }
}
