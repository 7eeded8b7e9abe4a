using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get an active (in-progress) sync log for an integration
/// </summary>
public class GetActiveSyncLogSpecification : Specification<DocumentSyncLog>
{
    public GetActiveSyncLogSpecification(Guid integrationId)
    {
        // Status is matched as the literal "Started", so a log saved with any other casing or
        // spelling is never treated as active.
        Query.Where(sl => sl.IntegrationId == integrationId && sl.Status == "Started");
    }
}
