using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Обрати контакти на оператор
/// </summary>
public record GetOperatorContactsRequest(Guid OperatorId)
    : IRequest<List<OperatorContactDto>>;
