/*
 * Builds the plan query from optional inclusive price bounds and a case-insensitive name search,
 * all combined. It then orders by ascending price and takes one page.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class GetSubscriptionPlansSpecification : Specification<SubscriptionPlan>
{
    public GetSubscriptionPlansSpecification(GetSubscriptionPlansRequest request)
    {

        if (request.MinPrice.HasValue)
        {
            Query.Where(p => p.Price >= request.MinPrice.Value);
        }

        if (request.MaxPrice.HasValue)
        {
            Query.Where(p => p.Price <= request.MaxPrice.Value);
        }

        // Search term filter
        if (!string.IsNullOrEmpty(request.SearchTerm))
        {
            var searchTerm = request.SearchTerm.ToLower();
            Query.Where(p =>
                p.Name.ToLower().Contains(searchTerm));
        }

        // Default ordering
        Query.OrderBy(p => p.Price);

        // Pages are 1-based: page 3 with size 20 skips 40 plans and takes the next 20.
        Query.Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize);
    }
}
