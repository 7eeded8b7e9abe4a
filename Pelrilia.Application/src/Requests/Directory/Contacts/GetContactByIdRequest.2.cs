using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Sollicitation de récupération d'un contact par son identifiant.
/// </summary>
/// <param name="Id">Identifiant du contact</param>
public record GetContactByIdRequest(Guid Id) : IRequest<Dto.OperatorContactDto>;
