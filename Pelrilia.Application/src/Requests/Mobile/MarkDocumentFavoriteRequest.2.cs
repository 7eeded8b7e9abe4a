/*
 * Positional record pairing a document id with a favorite flag, answered with a Guid.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Mobile;

public record MarkDocumentFavoriteRequest(Guid DocumentId, bool IsFavorite) : IRequest<Guid>;
