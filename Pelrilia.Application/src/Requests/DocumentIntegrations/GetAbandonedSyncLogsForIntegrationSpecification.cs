using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Finds Started sync logs for a specific integration that are older than the given threshold.
/// Used to mark abandoned/orphaned sync logs as Failed so users aren't permanently blocked.
/// </summary>
public class GetAbandonedSyncLogsForIntegrationSpecification : Specification<DocumentSyncLog>
{
    public GetAbandonedSyncLogsForIntegrationSpecification(Guid integrationId, DateTime abandonedThreshold)
    {
        // Oldest first, so callers marking logs Failed handle the longest-stuck ones first; the
        // strict less-than leaves a log started exactly at the threshold to the recent query.
        Query.Where(sl => sl.IntegrationId == integrationId
                       && sl.Status == "Started"
                       && sl.StartedAt < abandonedThreshold)
              .OrderBy(sl => sl.StartedAt);
    }
}
