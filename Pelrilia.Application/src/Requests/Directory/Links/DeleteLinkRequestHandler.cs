/*
 * Deletes one operator link. The validator requires a non-empty Id. The handler loads the link and
 * throws NotFound if it is absent. It throws Unauthorized for a different tenant and, when the
 * caller is not an admin, for a missing, malformed or different operator id. Only then does it
 * remove the record.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

using System;
using System.Threading;
using System.Threading.Tasks;

public class DeleteLinkRequestValidator : CustomValidator<DeleteLinkRequest>
{
    public DeleteLinkRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Link ID is required.");
    }
}

public class DeleteLinkRequestHandler : IRequestHandler<DeleteLinkRequest>
{
    private readonly IRepository<OperatorLink> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<DeleteLinkRequestHandler> _localizer;

    public DeleteLinkRequestHandler(
        IRepository<OperatorLink> repository, 
        ICurrentUser currentUser,
        IStringLocalizer<DeleteLinkRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(DeleteLinkRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        
        // The lookup uses the Id alone, so the tenant comparison below is what restricts deletion
        // to the caller's tenant.
        var link = await _repository.GetByIdAsync(request.Id, cancellationToken);

        if (link is null)
        {
            throw new NotFoundException(_localizer["Link not found."]);
        }

        // Runs for every role, so admins can delete only within their own tenant.
        if (link.TenantId != tenantId)
        {
             throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Operator Ownership Check
        if (!_currentUser.IsInRole("Admin"))
        {
            // A non-admin must carry an operator id that parses as a Guid and equals the link's
            // OperatorId.
            var operatorIdString = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdString) || !Guid.TryParse(operatorIdString, out var currentUserOperatorId))
                 throw new UnauthorizedException(_localizer["Operator ID not found."]);

            if (link.OperatorId != currentUserOperatorId)
                throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Unlike deactivation, the record is removed rather than updated, and this is reached only
        // after every check above passes.
        await _repository.DeleteAsync(link, cancellationToken);
    }
}
