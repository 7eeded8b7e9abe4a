/*
 * A parameterless MediatR request answered with a list of strings.
 */
using MediatR;

namespace Pelrilia.Application.Requests.LoginHistory;

public record GetBrowsersRequest : IRequest<List<string>>;
