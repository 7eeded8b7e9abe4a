/*
 * Paged query for plans as SubscriptionPlanDto, adding an optional search term and optional
 * minimum and maximum price to PaginationFilter.
 */
using Pelrilia.Application.Common.Models;
using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class GetSubscriptionPlansRequest : PaginationFilter, IRequest<PaginationResponse<SubscriptionPlanDto>>
{
    public string? SearchTerm { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
}
