/*
 * Matches integrations by exact name, operator and tenant; all three must be equal, so the same
 * name under another operator does not match.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationByNameSpecification : Specification<DocumentIntegration>
{
    public GetDocumentIntegrationByNameSpecification(string name, Guid operatorId, string tenant)
    {
        Query.Where(di => di.Name == name && di.OperatorId == operatorId && di.TenantId == tenant);
    }
}
