/*
 * MediatR command naming a subscription plan by Guid for deletion; its handler returns no value.
 */
using MediatR;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public record DeleteSubscriptionPlanRequest(Guid Id) : IRequest;
