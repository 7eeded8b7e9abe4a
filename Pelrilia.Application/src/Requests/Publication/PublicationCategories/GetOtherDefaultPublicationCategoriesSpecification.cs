/*
 * Defines Ardalis specifications that select publication categories by tenant, operator,
 * integration and default flag. Each Query.Where call adds a condition, and all of them must hold.
 * Two of the specifications are marked single-result for looking up a default category. The
 * other-defaults specification lets the update handler find defaults to unset while skipping the
 * category it has just saved. The operator listing puts the default category first.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories
{
    public class GetOtherDefaultPublicationCategoriesSpecification : Specification<PublicationCategory>
    {
        public GetOtherDefaultPublicationCategoriesSpecification(
            string tenantId, 
            Guid operatorId, 
            Guid integrationId, 
            Guid? excludeId = null)
        {
            // With excludeId null, every default in the tenant, operator and integration scope
            // matches. With a value, that one category is left out, so a category being promoted
            // does not appear among the defaults to clear.
            Query.Where(c => c.TenantId == tenantId &&
                           c.OperatorId == operatorId &&
                           c.IntegrationId == integrationId &&
                           c.IsDefault == true &&
                           (!excludeId.HasValue || c.Id != excludeId.Value));
        }
    }

    public class GetDefaultPublicationCategoryByIntegrationSpecification : Specification<PublicationCategory>, ISingleResultSpecification<PublicationCategory>
    {
        public GetDefaultPublicationCategoryByIntegrationSpecification(string tenantId, Guid integrationId)
        {
            Query.Where(c => c.TenantId == tenantId &&
                           c.IntegrationId == integrationId &&
                           c.IsDefault == true);
        }
    }

    public class GetDefaultPublicationCategoryByOperatorSpecification : Specification<PublicationCategory>, ISingleResultSpecification<PublicationCategory>
    {
        public GetDefaultPublicationCategoryByOperatorSpecification(string tenantId, Guid operatorId)
        {
            Query.Where(c => c.TenantId == tenantId &&
                           c.OperatorId == operatorId &&
                           c.IsDefault == true);
        }
    }

    public class GetPublicationCategoriesByOperatorSpecification : Specification<PublicationCategory>
    {
        public GetPublicationCategoriesByOperatorSpecification(
            string tenantId, 
            Guid operatorId, 
            bool activeOnly = true)
        {
            Query.Where(c => c.TenantId == tenantId && c.OperatorId == operatorId);
            
            // Passing activeOnly as false keeps inactive categories in the result as well.
            if (activeOnly)
            {
                Query.Where(c => c.IsActive == true);
            }

            // Sorting IsDefault in descending order puts true before false. The default category
            // therefore heads the list, and the rest follow alphabetically by name.
            Query.OrderByDescending(c => c.IsDefault).ThenBy(c => c.Name);
        }
    }
}
