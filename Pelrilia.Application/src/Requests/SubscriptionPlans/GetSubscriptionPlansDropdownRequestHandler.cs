/*
 * Answers a dropdown request by building GetSubscriptionPlansDropdownSpecification from it and
 * listing the matching plans through the read repository. Each plan is then mapped to
 * SubscriptionPlanDropdownDto with Mapster.
 */
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class GetSubscriptionPlansDropdownRequestHandler 
    : IRequestHandler<GetSubscriptionPlansDropdownRequest, List<SubscriptionPlanDropdownDto>>
{
    private readonly IReadRepository<SubscriptionPlan> _repository;

    public GetSubscriptionPlansDropdownRequestHandler(IReadRepository<SubscriptionPlan> repository)
    {
        _repository = repository;
    }

    public async Task<List<SubscriptionPlanDropdownDto>> Handle(GetSubscriptionPlansDropdownRequest request, CancellationToken cancellationToken)
    {
        var specification = new GetSubscriptionPlansDropdownSpecification(request);
        var products = await _repository.ListAsync(specification, cancellationToken);
        // An empty result maps to an empty list, not null, so callers can bind it directly.
        return products.Adapt<List<SubscriptionPlanDropdownDto>>();
    }
}
