/*
 * A parameterless MediatR request whose answer is a list of strings.
 */
using MediatR;

namespace Pelrilia.Application.Requests.LoginHistory;

public record GetCountriesRequest : IRequest<List<string>>;
