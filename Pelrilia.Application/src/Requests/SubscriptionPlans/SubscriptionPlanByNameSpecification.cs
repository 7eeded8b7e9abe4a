/*
 * Finds a plan whose Name matches the given name regardless of case, by lowering both sides before
 * comparing; the specification is marked as single-result.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class SubscriptionPlanByNameSpecification : Specification<SubscriptionPlan>, ISingleResultSpecification<SubscriptionPlan>
{
    public SubscriptionPlanByNameSpecification(string name)
    {
        Query.Where(p => p.Name.ToLower() == name.ToLower());
    }
}
