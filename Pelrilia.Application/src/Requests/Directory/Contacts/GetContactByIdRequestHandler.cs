/*
 * Loads one contact by identifier and returns it as a DTO, but only when it belongs to the
 * caller's tenant. The record is fetched first without a tenant filter. A missing record and a
 * record of another tenant therefore lead to different exceptions, with the messages looked up
 * through the localizer.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Mapster;
using MediatR;
using Microsoft.Extensions.Localization;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactByIdRequestHandler : IRequestHandler<GetContactByIdRequest, OperatorContactDto>
{
    private readonly IReadRepository<OperatorContact> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<GetContactByIdRequestHandler> _localizer;

    public GetContactByIdRequestHandler(
        IReadRepository<OperatorContact> repository,
        ICurrentUser currentUser,
        IStringLocalizer<GetContactByIdRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<OperatorContactDto> Handle(GetContactByIdRequest request, CancellationToken cancellationToken)
    {
        string tenantId = _currentUser.GetTenant();

        var contact = await _repository.GetByIdAsync(request.Id, cancellationToken);

        if (contact == null)
        {
            throw new NotFoundException(_localizer["Contact not found."]);
        }

        // Tenant comparison is exact string equality, so a contact whose TenantId differs in any
        // character is refused.
        if (contact.TenantId != tenantId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        var dto = contact.Adapt<OperatorContactDto>();
        return dto;
    }
}
