/*
 * Selects at most one category matching both Id and tenant and loads its parent; the create,
 * delete and get-by-id handlers use it for these lookups.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

public class GetOccurrenceCategoryByIdSpecification : Specification<OccurrenceCategory>, ISingleResultSpecification<OccurrenceCategory>
{
    public GetOccurrenceCategoryByIdSpecification(Guid id, string tenantId)
    {
        Query
            .Where(c => c.Id == id && c.TenantId == tenantId)
            .Include(c => c.Parent);
    }
}
