using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Specification to get Jotform forms that are fresh (recently synced)
/// </summary>
public class GetFreshJotformFormsSpecification : Specification<JotformForm>
{
    public GetFreshJotformFormsSpecification(Guid? operatorId, DateTime cacheCutoff, bool? isTraining = null, bool? isForm = null)
    {
        // Exclude forms with status "DELETED"
        Query.Where(f => f.Status != "DELETED");

        // If operatorId is provided, filter by it. Otherwise, return all forms (not filtered by operator)
        if (operatorId.HasValue && operatorId.Value != Guid.Empty)
        {
            Query.Where(f => f.OperatorId == operatorId.Value);
        }

        // Only get forms synced after the cache cutoff (if cacheCutoff is not MinValue)
        // MinValue means no time limit - all forms are considered fresh
        if (cacheCutoff != DateTime.MinValue)
        {
            Query.Where(f => f.LastSyncedAt >= cacheCutoff);
        }

        // Apply training filter if specified
        if (isTraining.HasValue)
        {
            Query.Where(f => f.IsTraining == isTraining.Value);
        }

        // Apply form filter if specified
        if (isForm.HasValue)
        {
            Query.Where(f => f.IsForm == isForm.Value);
        }

        Query.OrderBy(f => f.Title);
    }
}
