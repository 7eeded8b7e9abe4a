/*
 * Builds the dropdown query: active categories of the tenant, optionally narrowed by operator and
 * integration, sorted by name.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories
{
    public class GetPublicationCategoriesDropdownSpecification : Specification<PublicationCategory>
    {
        public GetPublicationCategoriesDropdownSpecification(GetPublicationCategoriesDropdownRequest request, string tenantId)
        {
            Query.Where(c => c.TenantId == tenantId && c.IsActive);

            // A null or Guid.Empty id adds no filter, so either filter can be left off to widen
            // the list.
            if (request.OperatorId.HasValue && request.OperatorId != Guid.Empty)
            {
                Query.Where(c => c.OperatorId == request.OperatorId.Value);
            }

            if (request.IntegrationId.HasValue && request.IntegrationId != Guid.Empty)
            {
                Query.Where(c => c.IntegrationId == request.IntegrationId.Value);
            }

            Query.OrderBy(c => c.Name);
        }
    }
}
