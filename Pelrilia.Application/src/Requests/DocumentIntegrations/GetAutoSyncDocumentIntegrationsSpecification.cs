using Ardalis.Specification;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get all document integrations that have auto-sync enabled and are active.
/// Bypasses the global tenant filter for use from background services.
/// </summary>
public class GetAutoSyncDocumentIntegrationsSpecification : Specification<DocumentIntegration>, IBypassTenantFilter
{
    /// <summary>
    /// Bypasses the tenant filter, so it returns auto-sync integrations from every tenant; ordering
    /// by Id keeps batches stable between runs.
    /// </summary>
    public GetAutoSyncDocumentIntegrationsSpecification()
    {
        Query.Where(i => i.IsActive && i.IsAutoSync)
             .OrderBy(i => i.Id);
    }
}
