/*
 * Carries only a Guid Id; the non-generic IRequest declares no typed response value.
 */
namespace Pelrilia.Application.Requests.Directory.Links;

public record DeactivateLinkRequest(Guid Id) : IRequest;
