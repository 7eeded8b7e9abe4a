using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

public class GetUserDocumentStatusesSpecification : Specification<UserDocumentStatus>
{
    public GetUserDocumentStatusesSpecification(string userId, List<Guid> documentIds)
    {
        // An empty id list matches no rows.
        Query
            .Where(s => s.UserId == userId && documentIds.Contains(s.DocumentId));
    }
}
