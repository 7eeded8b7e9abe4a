/*
 * Matches logs of one integration whose status is exactly "Started"; it applies no tenant filter.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class HasActiveSyncLogsSpecification : Specification<DocumentSyncLog>
{
    public HasActiveSyncLogsSpecification(Guid integrationId)
    {
        Query.Where(sl => sl.IntegrationId == integrationId && sl.Status == "Started");
    }
}
