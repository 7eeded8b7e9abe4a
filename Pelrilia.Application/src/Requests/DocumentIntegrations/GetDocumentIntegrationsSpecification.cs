/*
 * Builds a tenant's integration list query in two forms: one from a GetDocumentIntegrationsQuery
 * without paging, and one from loose parameters that also filters by provider and returns one
 * page. Both load each integration's operator, drop integrations that have none, match search text
 * in name, provider or base URL, and sort newest first by creation time.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationsSpecification : Specification<DocumentIntegration>
{
    public GetDocumentIntegrationsSpecification(GetDocumentIntegrationsQuery request, string tenant)
    {
        Query.Include(di => di.Operator);
        Query.Where(di => di.TenantId == tenant && di.Operator != null);

        if (!string.IsNullOrWhiteSpace(request.SearchString))
        {
            // A match in any one of the three fields keeps the integration.
            Query.Where(di => di.Name.Contains(request.SearchString) ||
                              di.Provider.Contains(request.SearchString) ||
                              di.BaseUrl.Contains(request.SearchString));
        }

        if (request.OperatorId.HasValue)
        {
            Query.Where(di => di.OperatorId == request.OperatorId.Value);
        }

        if (request.IsActive.HasValue)
        {
            Query.Where(di => di.IsActive == request.IsActive.Value);
        }

        // No Skip or Take is applied in this form, so every matching integration is returned.
        Query.OrderByDescending(di => di.CreatedOn);
    }

    /// <summary>
    /// Parameter form of the query; it adds a provider filter and takes one page of pageSize rows.
    /// </summary>
    public GetDocumentIntegrationsSpecification(int pageNumber, int pageSize, string? searchString, Guid? operatorId, bool? isActive, string? provider, string tenant)
    {
        Query.Include(di => di.Operator);
        Query.Where(di => di.TenantId == tenant && di.Operator != null);

        if (!string.IsNullOrWhiteSpace(searchString))
        {
            Query.Where(di => di.Name.Contains(searchString) || 
                             di.Provider.Contains(searchString) ||
                             di.BaseUrl.Contains(searchString));
        }

        if (operatorId.HasValue)
        {
            Query.Where(di => di.OperatorId == operatorId.Value);
        }

        if (isActive.HasValue)
        {
            Query.Where(di => di.IsActive == isActive.Value);
        }

        if (!string.IsNullOrWhiteSpace(provider))
        {
            // Both sides are lowered before comparing, so a provider filter of "abc" matches a
            // stored "ABC".
            Query.Where(di => di.Provider.ToLower() == provider.ToLower());
        }

        Query.Include(di => di.Operator);
        Query.OrderByDescending(di => di.CreatedOn);
        // Page 1 skips nothing; page 2 with size 25 skips 25 rows and takes rows 26 to 50.
        Query.Skip((pageNumber - 1) * pageSize).Take(pageSize);
    }
}
