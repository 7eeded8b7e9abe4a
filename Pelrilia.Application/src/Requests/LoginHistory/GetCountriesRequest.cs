/*
 * Lists the unique countries recorded in login history, in sorted order. A specification selects
 * the rows that have a country, the repository loads them as full entities, and the handler
 * reduces them in memory to distinct strings.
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
/// Request to get distinct list of countries from login history
/// </summary>
public class GetCountriesRequest : IRequest<List<string>>
{
}

/// <summary>
/// Handler for getting distinct countries
/// </summary>
public class GetCountriesRequestHandler : IRequestHandler<GetCountriesRequest, List<string>>
{
    private readonly IReadRepository<Domain.Schema.LoginHistory> _repository;

    public GetCountriesRequestHandler(IReadRepository<Domain.Schema.LoginHistory> repository)
    {
        _repository = repository;
    }

    public async Task<List<string>> Handle(GetCountriesRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetCountriesSpecification();
        // One entity comes back for each matching login, not one for each country, so the cost
        // grows with the size of the history.
        var loginHistories = await _repository.ListAsync(spec, cancellationToken);
        
        // The final order comes from this OrderBy with the default string comparer. Duplicates are
        // matched exactly: US, DE, US become [DE, US]. An empty table returns an empty list.
        var countries = loginHistories
            .Where(lh => lh.Country != null)
            .Select(lh => lh.Country)
            .Distinct()
            .OrderBy(c => c)
            .ToList()!;

        return countries;
    }
}
