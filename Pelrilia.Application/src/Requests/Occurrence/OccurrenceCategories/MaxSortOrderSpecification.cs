using System;
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// Specification to get the category with max SortOrder in the same operator scope.
/// Used for auto-generating SortOrder when creating a new category.
/// </summary>
public class MaxSortOrderSpecification : Specification<OccurrenceCategory>, ISingleResultSpecification<OccurrenceCategory>
{
    /// <summary>
    /// When tenantId is null or empty, no tenant filter is applied and the maximum spans every
    /// tenant's rows for the operator.
    /// </summary>
    public MaxSortOrderSpecification(string tenantId, Guid operatorId)
    {
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(c => c.TenantId == tenantId);
        }

        Query.Where(c => c.OperatorId == operatorId);
        // Sorting descending and taking one row gives the row holding the maximum SortOrder, or
        // null when the operator has no categories yet.
        Query.OrderByDescending(c => c.SortOrder);
        Query.Take(1);
    }
}
