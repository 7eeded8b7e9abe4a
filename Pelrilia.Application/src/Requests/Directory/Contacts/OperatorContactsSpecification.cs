/*
 * Selects a tenant's contacts of type "Operator" for one operator, active or not, ordered by sort
 * order and then by name.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class OperatorContactsSpecification : Specification<OperatorContact>
{
    public OperatorContactsSpecification(string tenantId, Guid operatorId)
    {
        Query
            .Where(c => c.TenantId == tenantId && c.OperatorId == operatorId && c.Type == "Operator")
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name);
    }
}
