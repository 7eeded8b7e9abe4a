using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Обрати аварийни контакти
/// </summary>
public record GetEmergencyContactsRequest(Guid OperatorId)
    : IRequest<List<OperatorContactDto>>;
