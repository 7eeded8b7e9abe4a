/*
 * Immutable MediatR message carrying a single Guid Id; its handler returns no response value.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Operators;
public record DeactivateOperatorRequest(Guid Id) : IRequest
{
}
