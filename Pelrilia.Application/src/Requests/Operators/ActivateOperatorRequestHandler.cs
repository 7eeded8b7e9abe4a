/*
 * Checks that an activation request carries an operator ID, then activates that operator. The
 * handler loads it by ID and rejects a missing operator with a not-found error and one owned by
 * another tenant with a forbidden error. It then marks the operator active, attaches an update
 * event and persists it.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Common.Events;
using Pelrilia.Domain.Schema;
using Microsoft.Extensions.Localization;

namespace Pelrilia.Application.Requests.Operators;

public class ActivateOperatorRequestValidator : CustomValidator<ActivateOperatorRequest>
{
    public ActivateOperatorRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Operator ID is required.");
    }
}

public class ActivateOperatorRequestHandler : IRequestHandler<ActivateOperatorRequest>
{
    private readonly IRepository<Operator> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<ActivateOperatorRequestHandler> _localizer;

    public ActivateOperatorRequestHandler(
        IRepository<Operator> repository,
        ICurrentUser currentUser,
        IStringLocalizer<ActivateOperatorRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(ActivateOperatorRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();

        var operator_ = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Operator not found."]);

        // A null or empty tenant from the current user skips this ownership check, so the operator
        // is activated whatever its TenantId.
        if (!string.IsNullOrEmpty(tenantId) && operator_.TenantId != tenantId)
        {
            throw new ForbiddenException(_localizer["Access denied."]);
        }

        operator_.Activate();
        // The event is attached after Activate and before the repository calls, so the entity
        // handed to UpdateAsync already carries both the new state and the event.
        operator_.DomainEvents.Add(EntityUpdatedEvent.WithEntity(operator_));
        
        await _repository.UpdateAsync(operator_, cancellationToken);
        await _repository.SaveChangesAsync(cancellationToken);
    }
}
