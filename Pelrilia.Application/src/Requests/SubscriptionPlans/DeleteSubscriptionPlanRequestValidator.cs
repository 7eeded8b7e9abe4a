/*
 * Rejects a delete request whose Id is empty, so Guid.Empty fails before the handler looks
 * anything up.
 */
using FluentValidation;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class DeleteSubscriptionPlanRequestValidator : CustomValidator<DeleteSubscriptionPlanRequest>
{
    public DeleteSubscriptionPlanRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Subscription Plan ID is required.");
    }
}
