/*
 * Activates one operator link for the current user. The request carries only the link id, and the
 * validator requires it to be a non-empty Guid. The handler loads the link and rejects it if it
 * belongs to another tenant. For callers outside the Admin role, it also rejects the link unless
 * it belongs to the caller's operator. Only after these checks does it call Activate on the entity
 * and persist it through the repository.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Requests.Directory.Links;

public class ActivateLinkRequest(Guid id) : IRequest
{
    public Guid Id { get; set; } = id;
}

public class ActivateLinkRequestValidator : CustomValidator<ActivateLinkRequest>
{
    public ActivateLinkRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Link ID is required.");
    }
}

public class ActivateLinkRequestHandler : IRequestHandler<ActivateLinkRequest>
{
    private readonly IRepository<OperatorLink> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<ActivateLinkRequestHandler> _localizer;

    public ActivateLinkRequestHandler(
        IRepository<OperatorLink> repository,
        ICurrentUser currentUser,
        IStringLocalizer<ActivateLinkRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(ActivateLinkRequest request, CancellationToken cancellationToken)
    {
        // The tenant check runs after the lookup, so an unknown id raises NotFoundException while
        // a link from another tenant raises UnauthorizedException.
        var tenantId = _currentUser.GetTenant();
        var operatorLink = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Link not found."]);

        if (operatorLink.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Operator Ownership Check
        if (!_currentUser.IsInRole("Admin"))
        {
            // A missing, blank or non-Guid operator id claim fails the request rather than
            // skipping the comparison. Admins bypass this block and can activate any link in their
            // tenant.
            var operatorIdString = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdString) || !Guid.TryParse(operatorIdString, out var currentUserOperatorId))
                throw new UnauthorizedException(_localizer["Operator ID not found."]);

            if (operatorLink.OperatorId != currentUserOperatorId)
                throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Activate changes the entity in memory, and UpdateAsync persists it. The handler catches
        // nothing, so any failure here reaches the caller.
        operatorLink.Activate();
        await _repository.UpdateAsync(operatorLink, cancellationToken);
    }
}
