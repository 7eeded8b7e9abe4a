/*
 * Looks up one subscription plan by id through the read repository and returns it mapped to
 * SubscriptionPlanDto with Mapster. A missing plan raises NotFoundException with a localized
 * message.
 */
using Microsoft.Extensions.Localization;
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans
{
    public class GetSubscriptionPlanByIdRequestHandler : IRequestHandler<GetSubscriptionPlanByIdRequest, SubscriptionPlanDto>
    {
        private readonly IReadRepository<SubscriptionPlan> _repository;
        private readonly IStringLocalizer<GetSubscriptionPlanByIdRequestHandler> _localizer;
        public GetSubscriptionPlanByIdRequestHandler(IReadRepository<SubscriptionPlan> repository, IStringLocalizer<GetSubscriptionPlanByIdRequestHandler> localizer)
        {
            _repository = repository;
            _localizer = localizer;
        }

        public async Task<SubscriptionPlanDto> Handle(GetSubscriptionPlanByIdRequest request, CancellationToken cancellationToken)
        {
            // A null result from GetByIdAsync becomes a NotFoundException, so the handler never
            // returns null.
            var entity = await _repository.GetByIdAsync(request.Id, cancellationToken)
                ?? throw new NotFoundException(_localizer["Subscription Plan not found."]);
            // Mapster's Adapt copies the entity into a new SubscriptionPlanDto using its mapping
            // configuration.
            return entity.Adapt<SubscriptionPlanDto>();
        }
    }
}
