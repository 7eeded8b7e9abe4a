using MediatR;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Set or clear the publication category for a governed document.
/// </summary>
public record SetDocumentPublicationCategoryRequest(
    Guid DocumentId,
    Guid? PublicationCategoryId) : IRequest<Guid>;
