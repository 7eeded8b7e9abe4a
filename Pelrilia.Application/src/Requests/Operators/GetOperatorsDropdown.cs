/*
 * Answers a MediatR query for an operator dropdown: the handler takes the tenant from the current
 * user, builds the specification from it and the request's IsActive filter, lists matching
 * operators through the read repository and maps them to dropdown DTOs with Mapster.
 */
using Ardalis.Specification;
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Operators;

public class GetOperatorsDropdownRequest : IRequest<List<OperatorDropdownDto>>
{
    public bool? IsActive { get; set; }
}

public class GetOperatorsDropdownRequestHandler : IRequestHandler<GetOperatorsDropdownRequest, List<OperatorDropdownDto>>
{
    private readonly IReadRepository<Operator> _repository;
    private readonly ICurrentUser _currentUser;

    public GetOperatorsDropdownRequestHandler(IReadRepository<Operator> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Returns the caller's tenant's operators in name order with no paging.
    /// </summary>
    public async Task<List<OperatorDropdownDto>> Handle(GetOperatorsDropdownRequest request, CancellationToken cancellationToken)
    {
        // The tenant comes from the current user rather than the request, so the request can only
        // narrow results by IsActive.
        var spec = new GetOperatorsDropdownSpecification(request, _currentUser.GetTenant());
        var operators = await _repository.ListAsync(spec, cancellationToken);
        return operators.Adapt<List<OperatorDropdownDto>>();
    }
}

public class GetOperatorsDropdownSpecification : Specification<Operator>
{
    public GetOperatorsDropdownSpecification(GetOperatorsDropdownRequest request, string tenantId)
    {
        // Without a tenant, operators from every tenant are listed.
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(o => o.TenantId == tenantId);
        }

        // A null IsActive returns active and inactive operators alike.
        if (request.IsActive.HasValue)
        {
            // Each Query.Where adds a condition ANDed with earlier ones, so with a tenant and
            // IsActive set to false, only that tenant's inactive operators match.
            Query.Where(o => o.IsActive == request.IsActive.Value);
        }

        Query.OrderBy(o => o.Name);
    }
}
