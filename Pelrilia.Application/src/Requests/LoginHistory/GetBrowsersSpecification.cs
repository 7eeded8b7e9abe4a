/*
 * Restricts login history queries to rows that have a browser, ordered by browser, for the
 * distinct-browser handler.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.LoginHistory;

/// <summary>
/// Specification for getting distinct browsers
/// </summary>
public class GetBrowsersSpecification : Specification<Domain.Schema.LoginHistory>
{
    public GetBrowsersSpecification()
    {
        Query.Where(lh => lh.Browser != null)
            .OrderBy(lh => lh.Browser);
    }
}
