using Ardalis.Specification;
using Pelrilia.Domain.Schema;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

public class GetSyncedDocumentWithIntegrationSpecification : Specification<SyncedDocument>
{
    public GetSyncedDocumentWithIntegrationSpecification(Guid documentId)
    {
        // Loads the integration and its operator so the caller can check OperatorId without a
        // further query.
        Query
            .Where(d => d.Id == documentId)
            .Include(d => d.Integration)
            .ThenInclude(i => i.Operator);
    }
}
