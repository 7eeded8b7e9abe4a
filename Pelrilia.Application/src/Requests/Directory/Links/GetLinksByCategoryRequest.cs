/*
 * Pairs an OperatorId Guid with a Category string; the declared response is a List of
 * OperatorLinkDto.
 */
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.Links;

public record GetLinksByCategoryRequest(Guid OperatorId, string Category)
    : IRequest<List<OperatorLinkDto>>;
