/*
 * Asks MediatR for one document by its id, returning a DocumentDownloadResult.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Mobile;

public record DownloadDocumentRequest(Guid DocumentId) : IRequest<DocumentDownloadResult>;
