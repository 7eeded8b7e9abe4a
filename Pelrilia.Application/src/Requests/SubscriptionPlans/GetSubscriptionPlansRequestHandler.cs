/*
 * Returns one page of subscription plans plus a count, both driven by
 * GetSubscriptionPlansSpecification built from the request. The plans are mapped to
 * SubscriptionPlanDto with Mapster.
 */
using JetBrains.Annotations;
using Pelrilia.Application.Common.Persistence;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Mapster;

namespace Pelrilia.Application.Requests.SubscriptionPlans;


[UsedImplicitly]
public class GetSubscriptionPlansRequestHandler : IRequestHandler<GetSubscriptionPlansRequest, PaginationResponse<SubscriptionPlanDto>>
{
    private readonly IReadRepository<SubscriptionPlan> _repository;

    public GetSubscriptionPlansRequestHandler(IReadRepository<SubscriptionPlan> repository) =>
        _repository = repository;

    public async Task<PaginationResponse<SubscriptionPlanDto>> Handle(GetSubscriptionPlansRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetSubscriptionPlansSpecification(request);
        var plans = await _repository.ListAsync(spec, cancellationToken);
        var count = await _repository.CountAsync(spec, cancellationToken);
        var planDtos = plans.Adapt<List<SubscriptionPlanDto>>();
        // PageNumber and PageSize are returned as the request sent them, with no defaulting.
        return new PaginationResponse<SubscriptionPlanDto>(planDtos, count, request.PageNumber, request.PageSize);
    }
}
