/*
 * Selects Jotform forms with OperatorId equal to Guid.Empty and Status other than "DELETED",
 * ordered by Title, with optional sync-time and flag filters.
 */
namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Specification to retrieve forms with an empty OperatorId that need to be assigned
/// </summary>
public class GetJotformFormsWithEmptyOperatorIdSpecification : Specification<JotformForm>
{
    public GetJotformFormsWithEmptyOperatorIdSpecification(DateTime cacheCutoff, bool? isTraining = null, bool? isForm = null)
    {
        Query
            .Where(f => f.OperatorId == Guid.Empty)
            .Where(f => f.Status != "DELETED");

        // DateTime.MinValue means no cutoff; any other value keeps only forms synced at or after
        // it.
        if (cacheCutoff != DateTime.MinValue)
        {
            Query.Where(f => f.LastSyncedAt >= cacheCutoff);
        }

        // A null flag adds no filter; isTraining false keeps only non-training forms.
        if (isTraining.HasValue)
        {
            Query.Where(f => f.IsTraining == isTraining.Value);
        }

        if (isForm.HasValue)
        {
            Query.Where(f => f.IsForm == isForm.Value);
        }

        Query.OrderBy(f => f.Title);
    }
}
