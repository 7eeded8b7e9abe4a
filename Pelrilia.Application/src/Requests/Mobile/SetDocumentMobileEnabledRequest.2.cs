/*
 * Positional record pairing a document id with a mobile-enabled flag, answered with a Guid.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Mobile;

public record SetDocumentMobileEnabledRequest(Guid DocumentId, bool IsEnabledForMobile) : IRequest<Guid>;
