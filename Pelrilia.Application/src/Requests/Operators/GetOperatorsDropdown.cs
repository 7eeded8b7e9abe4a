using Ardalis.Specification;
using Mapster;
using MediatR;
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

    public GetOperatorsDropdownRequestHandler(IReadRepository<Operator> repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Returns every operator in name order with no tenant filter and no paging.
    /// </summary>
    public async Task<List<OperatorDropdownDto>> Handle(GetOperatorsDropdownRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetOperatorsDropdownSpecification(request);
        var operators = await _repository.ListAsync(spec, cancellationToken);
        return operators.Adapt<List<OperatorDropdownDto>>();
    }
}

public class GetOperatorsDropdownSpecification : Specification<Operator>
{
    public GetOperatorsDropdownSpecification(GetOperatorsDropdownRequest request)
    {
        // A null IsActive returns active and inactive operators alike.
        if (request.IsActive.HasValue)
        {
            Query.Where(o => o.IsActive == request.IsActive.Value);
        }

        Query.OrderBy(o => o.Name);
    }
}
