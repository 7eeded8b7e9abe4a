/*
 * Deactivates one operator link. The validator requires a non-empty Id. The handler loads the link
 * and throws NotFound when it is missing. It throws Unauthorized when the link belongs to another
 * tenant or, for non-admin users, to another operator. Only after those checks does it mark the
 * link inactive and save it.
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

public class DeactivateLinkRequestValidator : CustomValidator<DeactivateLinkRequest>
{
    public DeactivateLinkRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Link ID is required.");
    }
}

public class DeactivateLinkRequestHandler : IRequestHandler<DeactivateLinkRequest>
{
    private readonly IRepository<OperatorLink> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<DeactivateLinkRequestHandler> _localizer;

    public DeactivateLinkRequestHandler(
        IRepository<OperatorLink> repository, 
        ICurrentUser currentUser,
        IStringLocalizer<DeactivateLinkRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task Handle(DeactivateLinkRequest request, CancellationToken cancellationToken)
    {
        // The link is looked up by Id alone, so the tenant read here is what keeps a caller from
        // acting on another tenant's link.
        var tenantId = _currentUser.GetTenant();
        
        var link = await _repository.GetByIdAsync(request.Id, cancellationToken);

        if (link is null)
        {
            throw new NotFoundException(_localizer["Link not found."]);
        }

        // The tenant check runs before the role check, so even admins are refused for links
        // outside their tenant.
        if (link.TenantId != tenantId)
        {
             throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Operator Ownership Check
        if (!_currentUser.IsInRole("Admin"))
        {
            // A blank or non-Guid operator id is refused outright; otherwise the caller's operator
            // must match the one stored on the link.
            var operatorIdString = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdString) || !Guid.TryParse(operatorIdString, out var currentUserOperatorId))
                 throw new UnauthorizedException(_localizer["Operator ID not found."]);

            if (link.OperatorId != currentUserOperatorId)
                throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Deactivate changes only the loaded entity; nothing is stored until UpdateAsync runs.
        link.Deactivate();

        await _repository.UpdateAsync(link, cancellationToken);
    }
}
