/*
 * An immutable record holding one Guid Id, typed as an IRequest with no response type.
 */
namespace Pelrilia.Application.Requests.Directory.Links;

public record DeleteLinkRequest(Guid Id) : IRequest;
