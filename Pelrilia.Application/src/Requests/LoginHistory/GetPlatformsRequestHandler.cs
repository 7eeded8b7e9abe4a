/*
 * Returns the distinct, alphabetically sorted platform names found in login history. The
 * specification keeps only rows that have a platform and orders them. The handler then filters
 * nulls again, collapses duplicates with Distinct and sorts the remaining names itself.
 */
using MediatR;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.LoginHistory;

public class GetPlatformsRequestHandler : IRequestHandler<GetPlatformsRequest, List<string>>
{
    private readonly IReadRepository<Pelrilia.Domain.Schema.LoginHistory> _repository;

    public GetPlatformsRequestHandler(IReadRepository<Pelrilia.Domain.Schema.LoginHistory> repository)
    {
        _repository = repository;
    }

    public async Task<List<string>> Handle(GetPlatformsRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetPlatformsSpecification();
        var loginHistories = await _repository.ListAsync(spec, cancellationToken);

        // The null-forgiving Select relies on the Where just before it.
        return loginHistories
            .Where(lh => lh.Platform != null)
            .Select(lh => lh.Platform!)
            .Distinct()
            .OrderBy(p => p)
            .ToList();
    }
}

public class GetPlatformsSpecification : Ardalis.Specification.Specification<Pelrilia.Domain.Schema.LoginHistory>
{
    public GetPlatformsSpecification()
    {
        Query.Where(lh => lh.Platform != null)
             .OrderBy(lh => lh.Platform);
    }
}
