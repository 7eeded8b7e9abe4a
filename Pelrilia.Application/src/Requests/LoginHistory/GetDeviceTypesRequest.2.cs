/*
 * A parameterless MediatR request that yields a list of strings.
 */
using MediatR;

namespace Pelrilia.Application.Requests.LoginHistory;

public record GetDeviceTypesRequest : IRequest<List<string>>;
