/*
 * Requires a non-empty Id on by-id lookups, so Guid.Empty fails with "Subscription Plan ID is
 * required."
 */
using FluentValidation;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class GetSubscriptionPlanByIdRequestValidator : CustomValidator<GetSubscriptionPlanByIdRequest>
{
    public GetSubscriptionPlanByIdRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Subscription Plan ID is required.");
    }
}
