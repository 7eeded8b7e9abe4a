using Ardalis.Specification;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Services;

/// <summary>
/// The integration a sync job works on, whatever the job's tenant.
/// </summary>
public class GetDocumentIntegrationForSyncSpecification : Specification<DocumentIntegration>, IBypassTenantFilter
{
    public GetDocumentIntegrationForSyncSpecification(Guid integrationId) =>
        Query.Where(i => i.Id == integrationId);
}

/// <summary>
/// Reads the sync log from the store, not from what the context holds.
/// </summary>
public class GetSyncLogByIdSpecification : Specification<DocumentSyncLog>
{
    public GetSyncLogByIdSpecification(Guid syncLogId) =>
        Query.Where(l => l.Id == syncLogId);
}
