/*
 * Lists one page of a tenant's operator links. The handler builds LinksFilterSpecification from
 * the caller's tenant and the request filters, then fetches the full filtered list and its count.
 * It pages that list in memory and maps the page to OperatorLinkDto.
 */
using MediatR;
using Mapster;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

public class GetLinksRequestHandler : IRequestHandler<GetLinksRequest, PaginationResponse<OperatorLinkDto>>
{
    private readonly IReadRepository<OperatorLink> _repository;
    private readonly ICurrentUser _currentUser;

    public GetLinksRequestHandler(IReadRepository<OperatorLink> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<PaginationResponse<OperatorLinkDto>> Handle(GetLinksRequest request, CancellationToken cancellationToken)
    {
        string tenantId = _currentUser.GetTenant();
        var spec = new LinksFilterSpecification(
            tenantId,
            request.OperatorId,
            request.Category,
            request.IsActive,
            request.Keyword);

        var links = await _repository.ListAsync(spec, cancellationToken);
        var total = await _repository.CountAsync(spec, cancellationToken);

        // Page numbers start at 1: PageNumber 3 with PageSize 10 skips 20 links and takes the next
        // 10, while total still counts every match.
        var dtos = links.Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize)
            .Adapt<List<OperatorLinkDto>>();
        return new PaginationResponse<OperatorLinkDto>(dtos, total, request.PageNumber, request.PageSize);
    }
}
