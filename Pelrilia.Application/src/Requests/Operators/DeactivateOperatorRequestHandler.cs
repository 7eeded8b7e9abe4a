/*
 * Deactivates an operator by Id after checking that the caller's tenant owns it, then records an
 * update event and saves the changes. A validator requires a non-empty Id.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Common.Events;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Operators;

public class DeactivateOperatorRequestValidator : CustomValidator<DeactivateOperatorRequest>
{
    public DeactivateOperatorRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Operator ID is required.");
    }
}

public class DeactivateOperatorRequestHandler : IRequestHandler<DeactivateOperatorRequest>
{
    private readonly IRepository<Operator> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<DeactivateOperatorRequestHandler> _localizer;

    public DeactivateOperatorRequestHandler(
        IRepository<Operator> repository,
        ICurrentUser currentUser,
        IStringLocalizer<DeactivateOperatorRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(DeactivateOperatorRequest request, CancellationToken cancellationToken)
    {
        // Get tenant ID from current user context
        var tenantId = _currentUser.GetTenant();

        // A missing operator gives NotFoundException before any tenant check. When the current
        // user has a null or empty tenant, the ownership check below is skipped and any operator
        // can be deactivated.
        var operatorEntity = await _repository.GetByIdAsync(request.Id, cancellationToken) 
            ?? throw new NotFoundException(_localizer["Operator not found."]);

        // Verify operator belongs to tenant
        if (!string.IsNullOrEmpty(tenantId) && operatorEntity.TenantId != tenantId)
        {
            throw new ForbiddenException(_localizer["Access denied."]);
        }

        operatorEntity.Deactivate();
        // The update event is added to the entity before UpdateAsync and SaveChangesAsync, so it
        // travels with the entity when changes are saved.
        operatorEntity.DomainEvents.Add(EntityUpdatedEvent.WithEntity(operatorEntity));
        await _repository.UpdateAsync(operatorEntity, cancellationToken);
        await _repository.SaveChangesAsync(cancellationToken);
    }
}
