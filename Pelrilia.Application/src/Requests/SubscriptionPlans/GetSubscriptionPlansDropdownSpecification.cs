/*
 * Specification that orders subscription plans by Name ascending and adds no Where clause to
 * narrow them.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class GetSubscriptionPlansDropdownSpecification : Specification<SubscriptionPlan>
{
    public GetSubscriptionPlansDropdownSpecification(GetSubscriptionPlansDropdownRequest request)
    {
        Query.OrderBy(p => p.Name);
    }
}
