using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

/// <summary>
/// Optional filters for the category dropdown; a null operator id may be filled in from the caller.
/// </summary>
public class GetPublicationCategoriesDropdownRequest : IRequest<List<PublicationCategoryDropdownDto>>
{
    public Guid? OperatorId { get; set; }
    public Guid? IntegrationId { get; set; }
}
