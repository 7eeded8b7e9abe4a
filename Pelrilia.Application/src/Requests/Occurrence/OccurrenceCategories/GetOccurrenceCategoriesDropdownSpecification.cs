using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Specification for retrieving occurrence categories for dropdown with optional filters.
/// </summary>
public class GetOccurrenceCategoriesDropdownSpecification : Specification<OccurrenceCategory>
{
    public GetOccurrenceCategoriesDropdownSpecification(
        GetOccurrenceCategoriesDropdownRequest request,
        string tenantId)
    {
        // Always filter by tenant
        Query.Where(c => c.TenantId == tenantId);

        // Only include active categories for dropdown
        Query.Where(c => c.IsActive == true);

        // Filter by operator if specified
        if (request.OperatorId != null && request.OperatorId != Guid.Empty)
        {
            Query.Where(c => c.OperatorId == request.OperatorId.Value);
        }

        // Filter by parent only if requested (root categories have no ParentId)
        if (request.IsParent == true)
        {
            Query.Where(c => c.ParentId == null);
        }

        Query.OrderBy(c => c.SortOrder).ThenBy(c => c.Name);
    }
}
