/*
 * Serves a paged, filtered list of operators for the current tenant. On top of the paging fields,
 * the request adds optional active-state, country and free-text filters. The validator bounds page
 * number, page size and country length, and the specification turns the request into one query
 * ordered by name. The handler runs that specification twice, once for the page of rows and once
 * for the total count, and returns both with the paging values in a PaginationResponse.
 */
using Ardalis.Specification;
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Operators;

public class GetOperatorsRequest : PaginationFilter, IRequest<PaginationResponse<OperatorDto>>
{
    public string? SearchTerm { get; set; }
    /// <summary>
    /// Null means no filter on active state; true or false keeps only operators with that value.
    /// </summary>
    public bool? IsActive { get; set; }
    public string? Country { get; set; }
}

public class GetOperatorsRequestValidator : CustomValidator<GetOperatorsRequest>
{
    public GetOperatorsRequestValidator()
    {
        RuleFor(x => x.PageNumber)
            .GreaterThanOrEqualTo(1);

        // Page size is capped at 100 rows per request.
        RuleFor(x => x.PageSize)
            .GreaterThanOrEqualTo(1)
            .LessThanOrEqualTo(100);

        RuleFor(x => x.Country)
            .MaximumLength(100)
            .When(x => !string.IsNullOrEmpty(x.Country));
    }
}

public class GetOperatorsRequestHandler : IRequestHandler<GetOperatorsRequest, PaginationResponse<OperatorDto>>
{
    private readonly IReadRepository<Operator> _repository;
    private readonly ICurrentUser _currentUser;

    public GetOperatorsRequestHandler(IReadRepository<Operator> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<PaginationResponse<OperatorDto>> Handle(GetOperatorsRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        var spec = new GetOperatorsSpecification(request, tenantId);
        var operators = await _repository.ListAsync(spec, cancellationToken);
        // The count reuses the same specification as the list, so both apply the same tenant and
        // filter conditions.
        var count = await _repository.CountAsync(spec, cancellationToken);

        var result = operators.Adapt<List<OperatorDto>>();

        return new PaginationResponse<OperatorDto>(result, count, request.PageNumber, request.PageSize);
    }
}

public class GetOperatorsSpecification : Specification<Operator>
{
    public GetOperatorsSpecification(GetOperatorsRequest request, string tenantId)
    {
        // Each Where call is combined with AND, so every supplied filter narrows the result
        // further.
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(o => o.TenantId == tenantId);
        }

        if (request.IsActive.HasValue)
        {
            Query.Where(o => o.IsActive == request.IsActive.Value);
        }

        if (!string.IsNullOrEmpty(request.Country))
        {
            // Country here is an exact match, unlike the search term, which also matches
            // substrings of the country.
            Query.Where(o => o.Country == request.Country);
        }

        if (!string.IsNullOrEmpty(request.SearchTerm))
        {
            // Both the term and each field are lowered, which makes the search case-insensitive;
            // Email and Country are null-checked because they may be absent, while Name and Code
            // are used directly.
            var searchTerm = request.SearchTerm.ToLower();
            Query.Where(o =>
                o.Name.ToLower().Contains(searchTerm) ||
                o.Code.ToLower().Contains(searchTerm) ||
                (o.Email != null && o.Email.ToLower().Contains(searchTerm)) ||
                (o.Country != null && o.Country.ToLower().Contains(searchTerm)));
        }

        // Sorting before Skip and Take means each page number maps to a fixed slice of the name
        // order.
        Query.OrderBy(o => o.Name);

        // Apply pagination
        Query.Skip((request.PageNumber - 1) * request.PageSize)
             .Take(request.PageSize);
    }
}
