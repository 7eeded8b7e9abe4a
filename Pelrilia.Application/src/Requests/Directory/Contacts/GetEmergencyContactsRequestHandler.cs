/*
 * Lists one operator's active emergency contacts for the caller's tenant as DTOs. They are ordered
 * by grid position, with unpositioned contacts last, then by name. The handler refuses to query at
 * all when the current user carries no tenant, and it turns a null result from the repository into
 * an empty list.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Mapster;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetEmergencyContactsRequestHandler : IRequestHandler<GetEmergencyContactsRequest, List<OperatorContactDto>>
{
    private readonly IReadRepository<OperatorContact> _repository;
    private readonly ICurrentUser _currentUser;

    public GetEmergencyContactsRequestHandler(
        IReadRepository<OperatorContact> repository,
        ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<List<OperatorContactDto>> Handle(GetEmergencyContactsRequest request, CancellationToken cancellationToken)
    {
        string tenantId = _currentUser.GetTenant();

        // Null, empty and whitespace-only tenants are all rejected here, before any database work.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new UnauthorizedException("Tenant information is required.");
        }

        var specification = new EmergencyContactsSpecification(tenantId, request.OperatorId);
        
        var contacts = await _repository.ListAsync(specification, cancellationToken);

        if (contacts == null)
        {
            return new List<OperatorContactDto>();
        }

        var dtos = contacts.Adapt<List<OperatorContactDto>>();
        return dtos;
    }
}
