/*
 * Matches one document integration by ID only within the given tenant, so an ID from another
 * tenant finds nothing.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationByIdSpecification : Specification<DocumentIntegration>
{
    public GetDocumentIntegrationByIdSpecification(Guid id, string tenant)
    {
        Query.Where(di => di.Id == id && di.TenantId == tenant);
    }
}
