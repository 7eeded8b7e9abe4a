/*
 * Selects active, parentless categories of one tenant, optionally for one operator and one name
 * fragment, ordered by SortOrder then Name.
 */
namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class GetRootOccurrenceCategoriesSpecification : Specification<Domain.Schema.OccurrenceCategory>
{
    public GetRootOccurrenceCategoriesSpecification(GetRootOccurrenceCategoriesRequest request, string tenantId)
    {
        Query.Where(c => c.TenantId == tenantId);
        Query.Where(c => c.ParentId == null); // Only root categories
        Query.Where(c => c.IsActive == true);

        if (request.OperatorId.HasValue && request.OperatorId != Guid.Empty)
        {
            Query.Where(c => c.OperatorId == request.OperatorId.Value);
        }

        // An empty search term adds no filter, but a single space still filters to names
        // containing a space.
        if (!string.IsNullOrEmpty(request.SearchTerm))
        {
            string searchTerm = request.SearchTerm.ToLower();
            // Both sides are lowercased, so the term "Fire" becomes "fire" and matches a category
            // named "Wildfire Alert".
            Query.Where(c => c.Name.ToLower().Contains(searchTerm));
        }

        Query.OrderBy(c => c.SortOrder).ThenBy(c => c.Name);
    }
}
