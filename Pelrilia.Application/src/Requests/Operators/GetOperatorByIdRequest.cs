using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Operators;

/// <summary>
/// Request to get a specific operator by ID
/// </summary>
/// <param name="Id">The operator ID</param>
public record GetOperatorByIdRequest(Guid Id) : IRequest<OperatorDto>;
