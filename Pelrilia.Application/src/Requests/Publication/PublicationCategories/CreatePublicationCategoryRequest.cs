/*
 * Carries the input for creating a publication category; new categories start active and
 * non-default unless set otherwise.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories;

public class CreatePublicationCategoryRequest : IRequest<Guid>
{
    public Guid OperatorId { get; set; }
    public Guid IntegrationId { get; set; }
    public string? Name { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
}
