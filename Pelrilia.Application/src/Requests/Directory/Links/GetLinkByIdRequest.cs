/*
 * A record carrying one Guid Id, whose IRequest type argument declares an OperatorLinkDto
 * response.
 */
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.Links;

public record GetLinkByIdRequest(Guid Id) : IRequest<OperatorLinkDto>;
