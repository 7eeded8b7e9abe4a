using MediatR;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

/// <summary>
/// Names the category to delete by id; the handler returns that id.
/// </summary>
public class DeletePublicationCategoryRequest : IRequest<Guid>
{
    public Guid Id { get; set; }

    public DeletePublicationCategoryRequest(Guid id)
    {
        Id = id;
    }
}
