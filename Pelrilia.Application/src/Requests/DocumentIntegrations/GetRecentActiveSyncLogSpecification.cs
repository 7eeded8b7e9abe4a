using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get a recently active sync log (within threshold) for wait-or-alert scenarios
/// </summary>
public class GetRecentActiveSyncLogSpecification : Specification<DocumentSyncLog>
{
    public GetRecentActiveSyncLogSpecification(Guid integrationId, DateTime recentThreshold)
    {
        // Together with the abandoned-log query this splits Started logs at one threshold:
        // StartedAt at or after it counts as recent, before it as abandoned, so no log falls in
        // both.
        Query.Where(sl => sl.IntegrationId == integrationId 
                       && sl.Status == "Started" 
                       && sl.StartedAt >= recentThreshold);
    }
}
