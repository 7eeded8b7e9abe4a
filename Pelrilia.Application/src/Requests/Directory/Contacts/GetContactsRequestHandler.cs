/*
 * Returns one page of the tenant's contacts, filtered as the request asks, together with a total
 * count. The page and the count both come from the same GetContactsSpecification, built with the
 * caller's tenant. The page is mapped to DTOs before being wrapped with the request's page number
 * and size.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Mapster;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactsRequestHandler : IRequestHandler<GetContactsRequest, PaginationResponse<OperatorContactDto>>
{
    private readonly IReadRepository<OperatorContact> _repository;
    private readonly ICurrentUser _currentUser;

    public GetContactsRequestHandler(
        IReadRepository<OperatorContact> repository,
        ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<PaginationResponse<OperatorContactDto>> Handle(GetContactsRequest request, CancellationToken cancellationToken)
    {
        string tenantId = _currentUser.GetTenant();

        var specification = new GetContactsSpecification(request, tenantId);
        var contacts = await _repository.ListAsync(specification, cancellationToken);
        var totalCount = await _repository.CountAsync(specification, cancellationToken);

        var dtos = contacts.Adapt<List<OperatorContactDto>>();

        // Page number and size are echoed back from the request, not derived from the results.
        return new PaginationResponse<OperatorContactDto>(dtos, totalCount, request.PageNumber, request.PageSize);
    }
}
