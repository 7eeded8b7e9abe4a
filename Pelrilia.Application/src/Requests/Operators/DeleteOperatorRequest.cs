/*
 * Positional record sent through MediatR with only a Guid Id, expecting no response value.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Operators;
public record DeleteOperatorRequest(Guid Id) : IRequest;
