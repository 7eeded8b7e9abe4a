using Pelrilia.Application.Common.Interfaces;

using MediatR;

namespace Pelrilia.Application.Requests.Mobile;

/// <summary>
/// Request to mark a document as completed (read or consumed) by the user for mobile app
/// </summary>
public record MarkDocumentCompletedRequest(
    Guid DocumentId,
    bool IsCompleted) : IRequest<Guid>;
