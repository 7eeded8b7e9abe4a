using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class EmergencyContactsSpecification : Specification<OperatorContact>
{
    public EmergencyContactsSpecification(string tenantId, Guid operatorId)
    {
        Query
            .Where(c => c.TenantId == tenantId && c.OperatorId == operatorId && c.Type == "Emergency" && c.IsActive)
            .Include(c => c.Operator)
            .OrderBy(c => c.GridPosition ?? int.MaxValue) // Order by grid position first (nulls last)
            .ThenBy(c => c.Name); // Then by name for consistent ordering
    }
}
