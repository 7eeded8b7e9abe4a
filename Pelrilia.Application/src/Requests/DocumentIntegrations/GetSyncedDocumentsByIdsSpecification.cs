/*
 * Matches a tenant's synced documents whose Id is in the given set; the ids are copied to a list
 * once.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetSyncedDocumentsByIdsSpecification : Specification<SyncedDocument>
{
    public GetSyncedDocumentsByIdsSpecification(IEnumerable<Guid> documentIds, string tenant)
    {
        var ids = documentIds.ToList();
        Query.Where(sd => ids.Contains(sd.Id) && sd.TenantId == tenant);
    }
}
