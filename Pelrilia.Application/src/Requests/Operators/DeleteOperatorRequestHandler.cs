/*
 * Deletes an operator by Id once the caller's tenant is shown to own it, attaching a deletion
 * event first. A validator requires a non-empty Id.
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

public class DeleteOperatorRequestValidator : CustomValidator<DeleteOperatorRequest>
{
    public DeleteOperatorRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Operator ID is required.");
    }
}

public class DeleteOperatorRequestHandler : IRequestHandler<DeleteOperatorRequest>
{
    private readonly IRepository<Operator> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<DeleteOperatorRequestHandler> _localizer;

    public DeleteOperatorRequestHandler(
        IRepository<Operator> repository,
        ICurrentUser currentUser,
        IStringLocalizer<DeleteOperatorRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(DeleteOperatorRequest request, CancellationToken cancellationToken)
    {
        // Get tenant ID from current user context
        var tenantId = _currentUser.GetTenant();

        // An unknown Id gives NotFoundException. The tenant comparison that follows applies only
        // when the current user has a non-empty tenant, so a user without one passes it for any
        // operator.
        var operatorEntity = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Operator not found."]);

        // Verify operator belongs to tenant
        if (!string.IsNullOrEmpty(tenantId) && operatorEntity.TenantId != tenantId)
        {
            throw new ForbiddenException(_localizer["Access denied."]);
        }

        // The deletion event is attached before DeleteAsync, which is the last step. Unlike
        // deactivation, no separate SaveChangesAsync is called here.
        operatorEntity.DomainEvents.Add(EntityDeletedEvent.WithEntity(operatorEntity));
        await _repository.DeleteAsync(operatorEntity, cancellationToken);
    }
}
