/*
 * MediatR query fetching one subscription plan DTO by Guid; the response type allows null.
 */
using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public record GetSubscriptionPlanByIdRequest(Guid Id) : IRequest<SubscriptionPlanDto?>;
