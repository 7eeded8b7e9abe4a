/*
 * Specification that picks one operator, filtered to the given tenant.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Identity;

internal sealed class FirstOperatorByTenantSpecification : Specification<Operator>, ISingleResultSpecification<Operator>
{
    public FirstOperatorByTenantSpecification(string tenantId)
    {
        // A null or empty tenant adds no filter, so an operator from any tenant can match.
        if (!string.IsNullOrEmpty(tenantId))
            Query.Where(o => o.TenantId == tenantId);
    }
}
