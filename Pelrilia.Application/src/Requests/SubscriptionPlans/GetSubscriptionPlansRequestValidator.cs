/*
 * Checks paging on a plan list query: PageNumber must be at least 1 and PageSize from 1 to 100, so
 * a size of 101 fails.
 */
using FluentValidation;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class GetSubscriptionPlansRequestValidator : CustomValidator<GetSubscriptionPlansRequest>
{
    public GetSubscriptionPlansRequestValidator()
    {
        RuleFor(x => x.PageNumber).GreaterThanOrEqualTo(1);
        RuleFor(x => x.PageSize).GreaterThanOrEqualTo(1).LessThanOrEqualTo(100);

        // Each price bound is checked only when set; null passes, and a set value must be zero or
        // more.
        When(x => x.MinPrice.HasValue, () =>
            RuleFor(x => x.MinPrice)
                .GreaterThanOrEqualTo(0));

        When(x => x.MaxPrice.HasValue, () =>
            RuleFor(x => x.MaxPrice)
                .GreaterThanOrEqualTo(0));
    }
}
