/*
 * Builds the tenant-scoped query for the category tree and loads each Parent. Operator and active
 * filters apply only when given, and rows come ordered by SortOrder then Name.
 */
namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class GetOccurrenceCategoryTreeSpecification : Specification<Domain.Schema.OccurrenceCategory>
{
    public GetOccurrenceCategoryTreeSpecification(GetOccurrenceCategoryTreeRequest request, string tenantId)
    {
        Query.Where(c => c.TenantId == tenantId);

        if (request.OperatorId.HasValue && request.OperatorId != Guid.Empty)
        {
            Query.Where(c => c.OperatorId == request.OperatorId.Value);
        }

        // A null IsActive returns active and inactive categories; false returns only inactive
        // ones.
        if (request.IsActive.HasValue)
        {
            Query.Where(c => c.IsActive == request.IsActive.Value);
        }

        Query.Include(c => c.Parent).OrderBy(c => c.SortOrder).ThenBy(c => c.Name);
    }
}
