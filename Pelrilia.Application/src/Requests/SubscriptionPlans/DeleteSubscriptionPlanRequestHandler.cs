/*
 * Deletes a subscription plan by id, refusing when the plan is missing or still assigned. It loads
 * the plan, then counts operators whose SubscriptionPlanId matches, using
 * OperatorsBySubscriptionPlanSpecification. The plan is removed only when that count is zero.
 */
using Microsoft.Extensions.Localization;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class DeleteSubscriptionPlanRequestHandler
    : IRequestHandler<DeleteSubscriptionPlanRequest>
{
    private readonly IRepository<SubscriptionPlan> _repository;
    private readonly IReadRepository<Operator> _operatorRepository;
    private readonly IStringLocalizer<DeleteSubscriptionPlanRequestHandler> _localizer;

    public DeleteSubscriptionPlanRequestHandler(
        IRepository<SubscriptionPlan> repository,
        IReadRepository<Operator> operatorRepository,
        IStringLocalizer<DeleteSubscriptionPlanRequestHandler> localizer)
    {
        _repository = repository;
        _operatorRepository = operatorRepository;
        _localizer = localizer;
    }

    public async Task Handle(DeleteSubscriptionPlanRequest request, CancellationToken cancellationToken)
    {
        // A missing plan ends the request with NotFoundException before any operator count is run.
        var entity = await _repository.GetByIdAsync(request.Id, cancellationToken)
                     ?? throw new NotFoundException(_localizer["Subscription Plan not found."]);

        var specification = new OperatorsBySubscriptionPlanSpecification(request.Id);
        var operatorCount = await _operatorRepository.CountAsync(specification, cancellationToken);
        // Any operator still on the plan blocks deletion; for example, a count of 3 gives a
        // ConflictException whose localized message fills {0} with 3.
        if (operatorCount > 0)
        {
            throw new ConflictException(_localizer["Cannot delete subscription plan. {0} operator(s) are using this plan.", operatorCount]);
        }
        
        await _repository.DeleteAsync(entity, cancellationToken);
        
    }
}
