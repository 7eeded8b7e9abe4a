/*
 * Builds a query for one operator's active contacts of a given type within a tenant, ordered by
 * sort order and then by name.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class ContactsByTypeSpecification : Specification<OperatorContact>
{
    public ContactsByTypeSpecification(string tenantId, Guid operatorId, string type)
    {
        Query
            .Where(c => c.TenantId == tenantId && c.OperatorId == operatorId && c.Type == type && c.IsActive)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name);
    }
}
