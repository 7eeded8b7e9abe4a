/*
 * Validates requests to create a subscription plan with FluentValidation rules set up in the
 * constructor. They check the name's presence, length and uniqueness, a non-negative price, and
 * the user and storage limits. The uniqueness rule calls BeUniqueName, which looks up an existing
 * plan by name through the read repository.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class CreateSubscriptionPlanRequestValidator : CustomValidator<CreateSubscriptionPlanRequest>
{
    /// <summary>
    /// Read-only repository, used only by the asynchronous name check.
    /// </summary>
    private readonly IReadRepository<SubscriptionPlan> _repository;

    public CreateSubscriptionPlanRequestValidator(IReadRepository<SubscriptionPlan> repository)
    {
        _repository = repository;

        // The uniqueness check runs a database query per validation; its message is separate from
        // the length message.
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200)
            .WithMessage("Name is required and must be less than 200 characters.")
            .MustAsync(async (name, ct) => await BeUniqueName(name, ct))
            .WithMessage("A subscription plan with this name already exists.");

        // A price of exactly 0 passes, so free plans are allowed, while any negative price fails.
        RuleFor(x => x.Price)
            .GreaterThanOrEqualTo(0)
            .WithMessage("Price must be zero or greater.");

        // Only positive values or -1 (unlimited) are accepted.
        RuleFor(x => x.MaxUsers)
            .Must(v => v > 0 || v == -1)
            .WithMessage("Max users must be positive or -1 for unlimited.");

        // As with MaxUsers, 1 and -1 pass while 0 and -2 fail.
        RuleFor(x => x.MaxStorageMb)
            .Must(v => v > 0 || v == -1)
            .WithMessage("Max storage must be positive or -1 for unlimited.");
    }

    private async Task<bool> BeUniqueName(string name, CancellationToken cancellationToken)
    {
        try
        {
            // Linked to the caller's token with a 30-second limit, so a slow lookup cannot stall
            // validation.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));

            var spec = new SubscriptionPlanByNameSpecification(name);
            // A non-null result means a plan matching the specification already exists, so the
            // name rule fails.
            var existing = await _repository.FirstOrDefaultAsync(spec, cts.Token);
            return existing == null;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }
}
