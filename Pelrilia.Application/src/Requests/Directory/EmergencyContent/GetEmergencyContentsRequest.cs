/*
 * Paged query for emergency content that adds optional operator, language and active-state filters
 * to the paging fields inherited from PaginationFilter.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class GetEmergencyContentsRequest : PaginationFilter, IRequest<PaginationResponse<EmergencyContentDto>>
{
    public Guid? OperatorId { get; set; }
    public string? Lang { get; set; }
    public bool? IsActive { get; set; }
}
