using Ardalis.Specification;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get only integrations that are DUE for auto-sync
/// (NextSyncAt has passed or is null).
/// This pushes the time-based filtering to the database level instead of in-memory.
/// </summary>
public class GetReadyForAutoSyncSpecification : Specification<DocumentIntegration>, IBypassTenantFilter
{
    public GetReadyForAutoSyncSpecification(DateTime currentTime)
    {
        // Only GoogleDrive integrations are picked; a null NextSyncAt counts as due at once and
        // sorts as MinValue, ahead of every overdue time.
        Query
            .Where(i => i.Provider == "GoogleDrive" && i.IsActive && i.IsAutoSync &&
                        (i.NextSyncAt == null || i.NextSyncAt <= currentTime))
            .Include(i => i.Operator)
            .OrderBy(i => i.NextSyncAt ?? DateTime.MinValue); // Prioritize longest-overdue
    }
}
