using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

/// <summary>
/// Запрос на переключение видимости контента.
/// </summary>
/// <param name="Id">Идентификатор контента.</param>
public record ToggleEmergencyContentActiveRequest(Guid Id) : IRequest<EmergencyContentDto>;
