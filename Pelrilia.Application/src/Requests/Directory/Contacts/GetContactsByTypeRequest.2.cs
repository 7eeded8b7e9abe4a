using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Обрати контакти за тип
/// </summary>
public record GetContactsByTypeRequest(Guid OperatorId, string Type)
    : IRequest<List<OperatorContactDto>>;
