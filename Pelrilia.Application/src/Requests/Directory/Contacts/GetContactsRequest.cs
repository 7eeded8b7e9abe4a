/*
 * Adds optional filters to page number and size; a filter left null is not applied, leaving a page
 * of the tenant's contacts.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactsRequest : PaginationFilter, IRequest<PaginationResponse<OperatorContactDto>>
{
    public Guid? OperatorId { get; set; }
    public string? Type { get; set; }
    public string? Category { get; set; }
    public string? SearchTerm { get; set; }
    public bool? IsActive { get; set; }
}
