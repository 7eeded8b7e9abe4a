/*
 * Returns the active contacts of one type for one operator, limited to the caller's tenant. The
 * tenant comes from the current user, and the filter and ordering come from
 * ContactsByTypeSpecification. The matched entities are mapped to DTOs with Mapster.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Mapster;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactsByTypeRequestHandler : IRequestHandler<GetContactsByTypeRequest, List<OperatorContactDto>>
{
    private readonly IReadRepository<OperatorContact> _repository;
    private readonly ICurrentUser _currentUser;

    public GetContactsByTypeRequestHandler(
        IReadRepository<OperatorContact> repository,
        ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<List<OperatorContactDto>> Handle(GetContactsByTypeRequest request, CancellationToken cancellationToken)
    {
        string tenantId = _currentUser.GetTenant();

        // An empty Type would match only contacts whose Type is empty; the validator is what turns
        // that case away.
        var specification = new ContactsByTypeSpecification(tenantId, request.OperatorId, request.Type);
        
        var contacts = await _repository.ListAsync(specification, cancellationToken);

        var dtos = contacts.Adapt<List<OperatorContactDto>>();
        return dtos;
    }
}
