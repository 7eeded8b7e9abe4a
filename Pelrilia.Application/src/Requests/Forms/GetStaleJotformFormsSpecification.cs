using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Specification to get stale Jotform forms (older than cutoff date)
/// </summary>
public class GetStaleJotformFormsSpecification : Specification<JotformForm>
{
    public GetStaleJotformFormsSpecification(Guid operatorId, DateTime staleCutoff)
    {
        Query.Where(f =>
                f.OperatorId == operatorId &&
                f.LastSyncedAt < staleCutoff &&
                f.Status != "DELETED")
            .OrderBy(f => f.LastSyncedAt);
    }
}
