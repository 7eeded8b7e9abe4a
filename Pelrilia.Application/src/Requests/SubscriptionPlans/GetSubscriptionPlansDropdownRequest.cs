/*
 * MediatR request for the plan list shaped as SubscriptionPlanDropdownDto items.
 */
using MediatR;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class GetSubscriptionPlansDropdownRequest : IRequest<List<SubscriptionPlanDropdownDto>>
{
    public bool? IsActive { get; set; }
}
