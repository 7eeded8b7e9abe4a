/*
 * Lists one operator's contacts of type "Operator" within the caller's tenant, mapped to DTOs. The
 * tenant comes from the current user, and the filter and ordering come from
 * OperatorContactsSpecification. Unlike the by-type query, that specification does not filter on
 * IsActive, so inactive contacts are included.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Mapster;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetOperatorContactsRequestHandler : IRequestHandler<GetOperatorContactsRequest, List<OperatorContactDto>>
{
    private readonly IReadRepository<OperatorContact> _repository;
    private readonly ICurrentUser _currentUser;

    public GetOperatorContactsRequestHandler(
        IReadRepository<OperatorContact> repository,
        ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<List<OperatorContactDto>> Handle(GetOperatorContactsRequest request, CancellationToken cancellationToken)
    {
        string tenantId = _currentUser.GetTenant();

        // Sort order decides position, with name breaking ties between equal sort orders.
        var specification = new OperatorContactsSpecification(tenantId, request.OperatorId);
        
        var contacts = await _repository.ListAsync(specification, cancellationToken);

        var dtos = contacts.Adapt<List<OperatorContactDto>>();
        return dtos;
    }
}
