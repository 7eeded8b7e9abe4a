/*
 * Matches a plan whose name equals the given one case-insensitively while ignoring the plan with
 * excludeId, so a plan keeping its own name does not count as a clash.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class SubscriptionPlanByNameExcludingIdSpecification : Specification<SubscriptionPlan>, ISingleResultSpecification<SubscriptionPlan>
{
    public SubscriptionPlanByNameExcludingIdSpecification(string name, Guid excludeId) =>
        Query.Where(p => p.Name.ToLower() == name.ToLower() && p.Id != excludeId);
}
