/*
 * Asks for the operator with this id to be activated; it returns no value.
 */
namespace Pelrilia.Application.Requests.Operators;

public record ActivateOperatorRequest(Guid Id) : IRequest;
