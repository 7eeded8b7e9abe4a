using Pelrilia.Application.Dto;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Получение контактов для быстрого вызова
/// </summary>
/// <param name="OperatorId">ID оператора</param>
public record GetQuickCallContactsRequest(Guid OperatorId)
    : IRequest<List<OperatorContactDto>>;
