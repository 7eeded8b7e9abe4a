/*
 * Selects operators assigned to the given plan id; the delete handler counts them to block
 * deleting a plan that is in use.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class OperatorsBySubscriptionPlanSpecification : Specification<Operator>
{
    public OperatorsBySubscriptionPlanSpecification(Guid subscriptionPlanId)
    {
        Query.Where(o => o.SubscriptionPlanId == subscriptionPlanId);
    }
}
