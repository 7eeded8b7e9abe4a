/*
 * Turns a create request into a SubscriptionPlan entity, passing the request's values to its
 * constructor unchanged. It stores the entity through the repository and returns its Id.
 */
using Microsoft.Extensions.Localization;
using MediatR;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class CreateSubscriptionPlanRequestHandler
    : IRequestHandler<CreateSubscriptionPlanRequest, Guid>
{
    private readonly IRepository<SubscriptionPlan> _repository;

    public CreateSubscriptionPlanRequestHandler(IRepository<SubscriptionPlan> repository)
    {
        _repository = repository;
    }

    public async Task<Guid> Handle(CreateSubscriptionPlanRequest request, CancellationToken cancellationToken)
    {
        var entity = new SubscriptionPlan(
            request.Name,
            request.Price,
            request.MaxUsers,
            request.MaxStorageMb,
            request.OfflineSupport
        );

        await _repository.AddAsync(entity, cancellationToken);
        // Id is read only after AddAsync completes, so it includes any Id set while storing.
        return entity.Id;
    }
}
