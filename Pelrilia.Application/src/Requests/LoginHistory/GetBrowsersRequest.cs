/*
 * Returns every distinct browser string found in login history, sorted. The handler passes a
 * specification to the read repository, gets back whole matching rows, and reduces them in memory
 * to unique browser names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrilia.Application.Common.Persistence;
using Mapster;
using Pelrilia.Domain.Schema;
using MediatR;
using Microsoft.Extensions.Logging;
using static Pelrilia.Shared.Constants.ApplicationConstants.RolesClaims;

namespace Pelrilia.Application.Requests.LoginHistory;

/// <summary>
/// Request to get distinct list of browsers from login history
/// </summary>
public class GetBrowsersRequest : IRequest<List<string>>
{
}

/// <summary>
/// Handler for getting distinct browsers
/// </summary>
public class GetBrowsersRequestHandler : IRequestHandler<GetBrowsersRequest, List<string>>
{
    private readonly IReadRepository<Domain.Schema.LoginHistory> _repository;

    public GetBrowsersRequestHandler(IReadRepository<Domain.Schema.LoginHistory> repository)
    {
        _repository = repository;
    }

    public async Task<List<string>> Handle(GetBrowsersRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetBrowsersSpecification();
        var loginHistories = await _repository.ListAsync(spec, cancellationToken);
        
        // Distinct compares strings exactly, so "Chrome" and "chrome" are both kept. Rows Chrome,
        // Firefox, Chrome give [Chrome, Firefox]. No rows give an empty list. The null filter is
        // what makes the null-forgiving operator hold.
        var browsers = loginHistories
            .Where(lh => lh.Browser != null)
            .Select(lh => lh.Browser)
            .Distinct()
            .OrderBy(b => b)
            .ToList()!;

        return browsers;
    }
}
