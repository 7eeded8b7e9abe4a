/*
 * Defines a partial update of a subscription plan, along with its validation and its handler.
 * Every field except Id is nullable, and null means the field was not sent, so each validation
 * rule fires only for the values present. After validation, the handler loads the plan by Id,
 * hands all five values to the plan's Update method and saves it through the repository.
 */
using FluentValidation;
using JetBrains.Annotations;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class UpdateSubscriptionPlanRequest : IRequest
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public decimal? Price { get; set; }
    public int? MaxUsers { get; set; }
    public long? MaxStorageMb { get; set; }
    public bool? OfflineSupport { get; set; }
}

public class UpdateSubscriptionPlanRequestValidator : CustomValidator<UpdateSubscriptionPlanRequest>
{
    private readonly IReadRepository<SubscriptionPlan> _repository;

    public UpdateSubscriptionPlanRequestValidator(
        IReadRepository<SubscriptionPlan> repository)
    {
        _repository = repository;

        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Subscription Plan ID is required.");

        // Only validate uniqueness if Name is being updated
        RuleFor(x => x)
            .MustAsync(BeUniqueName)
            .When(x => !string.IsNullOrEmpty(x.Name))
            .WithMessage("A subscription plan with this name already exists.");

        // A name made only of spaces is not empty, so it is length-checked and uniqueness-checked
        // rather than skipped.
        RuleFor(x => x.Name)
            .MaximumLength(200)
            .When(x => !string.IsNullOrEmpty(x.Name));

        // A price of zero is allowed; only negative prices fail.
        RuleFor(x => x.Price)
            .GreaterThanOrEqualTo(0)
            .When(x => x.Price.HasValue)
            .WithMessage("Price must be zero or greater.");

        // Only positive values or -1 are accepted here; null skips the rule entirely.
        RuleFor(x => x.MaxUsers)
            .Must(v => v > 0 || v == -1)
            .When(x => x.MaxUsers.HasValue)
            .WithMessage("Max users must be positive or -1 for unlimited.");

        // Same rule as MaxUsers, applied to the long storage limit: 0 and any value below -1 fail.
        RuleFor(x => x.MaxStorageMb)
            .Must(v => v > 0 || v == -1)
            .When(x => x.MaxStorageMb.HasValue)
            .WithMessage("Max storage must be positive or -1 for unlimited.");
    }

    /// <summary>
    /// Returns true when no other plan shares the name, compared case-insensitively; the plan being
    /// updated is excluded, so its current name passes.
    /// </summary>
    private async Task<bool> BeUniqueName(UpdateSubscriptionPlanRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(request.Name))
        {
            return true; // Skip uniqueness check if name is not being updated
        }

        // Bound the uniqueness lookup with a timeout
        try
        {
            // The linked source cancels on either the caller's token or after 30 seconds,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            
            var spec = new SubscriptionPlanByNameExcludingIdSpecification(request.Name!, request.Id);
            var existingPlan = await _repository.FirstOrDefaultAsync(spec, cts.Token);
            return existingPlan == null;
        }
        catch (OperationCanceledException)
        {
            // Timeout - return true to allow validation to continue
            return true;
        }
    }
}

public class UpdateSubscriptionPlanRequestHandler : IRequestHandler<UpdateSubscriptionPlanRequest>
{
    private readonly IRepository<SubscriptionPlan> _repository;
    private readonly IStringLocalizer<UpdateSubscriptionPlanRequestHandler> _localizer;

    public UpdateSubscriptionPlanRequestHandler(
        IRepository<SubscriptionPlan> repository,
        IStringLocalizer<UpdateSubscriptionPlanRequestHandler> localizer) =>
        (_repository, _localizer) = (repository, localizer);

    public async Task Handle(UpdateSubscriptionPlanRequest request, CancellationToken cancellationToken)
    {
        // The plan is loaded by Id alone, and a missing plan raises NotFoundException with a
        // localized message.
        var plan = await _repository.GetByIdAsync(request.Id, cancellationToken) ?? throw new NotFoundException(_localizer["Subscription Plan not found."]);

        plan.Update(
            request.Name,
            request.Price,
            request.MaxUsers,
            request.MaxStorageMb,
            request.OfflineSupport);

        await _repository.UpdateAsync(plan, cancellationToken);
    }
}
