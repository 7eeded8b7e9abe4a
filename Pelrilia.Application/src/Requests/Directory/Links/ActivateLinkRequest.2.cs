/*
 * MediatR request that carries only a Guid Id and returns no response.
 */
using MediatR;
namespace Pelrilia.Application.Requests.Directory.Links;
public record ActivateLinkRequest(
    Guid Id
) : IRequest;
