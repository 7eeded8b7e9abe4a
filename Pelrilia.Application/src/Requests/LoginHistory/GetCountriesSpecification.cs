/*
 * Restricts login history queries to rows with a country value, ordered by country, for the
 * distinct-country handler.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.LoginHistory;

/// <summary>
/// Specification for getting distinct countries
/// </summary>
public class GetCountriesSpecification : Specification<Domain.Schema.LoginHistory>
{
    public GetCountriesSpecification()
    {
        Query.Where(lh => lh.Country != null)
            .OrderBy(lh => lh.Country);
    }
}
