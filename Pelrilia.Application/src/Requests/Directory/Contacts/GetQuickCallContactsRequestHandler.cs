/*
 * Handles the quick-call contacts request. It reads the caller's tenant and builds
 * QuickCallContactsSpecification for that tenant and the requested operator. It lists the matching
 * contacts through the read repository and maps them to OperatorContactDto with Mapster. The
 * specification at the end of the file keeps only active contacts of type "Quick" and sets their
 * order.
 */
using Mapster;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetQuickCallContactsRequestHandler : IRequestHandler<GetQuickCallContactsRequest, List<OperatorContactDto>>
{
    private readonly IReadRepository<OperatorContact> _repository;
    private readonly ICurrentUser _currentUser;

    public GetQuickCallContactsRequestHandler(
        IReadRepository<OperatorContact> repository,
        ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<List<OperatorContactDto>> Handle(GetQuickCallContactsRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();

        // A blank tenant stops the request before any query runs.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new UnauthorizedException("Tenant information is required.");
        }

        var spec = new QuickCallContactsSpecification(tenantId, request.OperatorId);
        var items = await _repository.ListAsync(spec, cancellationToken);

        // A null list from the repository becomes an empty result, so the caller gets a list
        // whenever no exception is thrown.
        if (items == null)
        {
            return new List<OperatorContactDto>();
        }

        return items.Adapt<List<OperatorContactDto>>();
    }
}

public class QuickCallContactsSpecification : Ardalis.Specification.Specification<OperatorContact>
{
    public QuickCallContactsSpecification(string tenantId, Guid operatorId)
    {
        // Contacts without a GridPosition sort as int.MaxValue, so positions 3, null and 0 come
        // out as 0, then 3, then the unplaced ones ordered by Name.
        Query
            .Where(c => c.TenantId == tenantId && 
                       c.OperatorId == operatorId && 
                       c.Type == "Quick" && 
                       c.IsActive)
            .OrderBy(c => c.GridPosition ?? int.MaxValue)
            .ThenBy(c => c.Name);
    }
}
