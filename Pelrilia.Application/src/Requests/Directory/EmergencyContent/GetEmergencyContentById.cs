/*
 * Holds both the validator and the handler for reading one emergency content entry by Id. The
 * validator requires a non-default Id. The handler loads the entity and throws a localized
 * NotFoundException if it is absent. It then rejects entities from another tenant and maps the
 * rest to EmergencyContentDto with Mapster.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Mapster;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class GetEmergencyContentByIdRequestValidator : CustomValidator<GetEmergencyContentByIdRequest>
{
    public GetEmergencyContentByIdRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Emergency content ID is required.");
    }
}

public class GetEmergencyContentByIdRequestHandler : IRequestHandler<GetEmergencyContentByIdRequest, EmergencyContentDto>
{
    /// <summary>
    /// A read repository is enough here because nothing is written.
    /// </summary>
    private readonly IReadRepository<Pelrilia.Domain.Schema.EmergencyContent> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<GetEmergencyContentByIdRequestHandler> _localizer;

    public GetEmergencyContentByIdRequestHandler(
        IReadRepository<Pelrilia.Domain.Schema.EmergencyContent> repository,
        ICurrentUser currentUser,
        IStringLocalizer<GetEmergencyContentByIdRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<EmergencyContentDto> Handle(GetEmergencyContentByIdRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        var entity = await _repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["Emergency content not found."]);

        // Unlike delete, there is no operator check here: any user in the same tenant, Admin or
        // not, can read any operator's entry.
        if (entity.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        // Adapt builds a new DTO from the entity's matching properties.
        return entity.Adapt<EmergencyContentDto>();
    }
}
