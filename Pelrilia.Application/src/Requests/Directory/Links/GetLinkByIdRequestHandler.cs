/*
 * Returns one operator link as an OperatorLinkDto. The validator requires a non-empty Id. The
 * handler loads the link through the read-only repository and throws NotFound when it is absent.
 * It throws Unauthorized when the link's TenantId differs from the caller's tenant, and otherwise
 * maps the entity with Mapster.
 */
using FluentValidation;
using Mapster;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

using System;
using System.Threading;
using System.Threading.Tasks;

public class GetLinkByIdRequestValidator : CustomValidator<GetLinkByIdRequest>
{
    public GetLinkByIdRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Link ID is required.");
    }
}

public class GetLinkByIdRequestHandler : IRequestHandler<GetLinkByIdRequest, OperatorLinkDto>
{
    private readonly IReadRepository<OperatorLink> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<GetLinkByIdRequestHandler> _localizer;

    public GetLinkByIdRequestHandler(
        IReadRepository<OperatorLink> repository, 
        ICurrentUser currentUser,
        IStringLocalizer<GetLinkByIdRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<OperatorLinkDto> Handle(GetLinkByIdRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        // The link is fetched by Id alone, so the tenant comparison below is the only access check
        // in this handler.
        var link = await _repository.GetByIdAsync(request.Id, cancellationToken);

        if (link is null)
        {
            throw new NotFoundException(_localizer["Link not found."]);
        }

        // Read access depends on the tenant alone; no role or operator ownership check runs here,
        // unlike in the deactivate and delete handlers.
        if (link.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Adapt builds a new DTO by copying members whose names match on OperatorLink.
        return link.Adapt<OperatorLinkDto>();
    }
}
