using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Sollicitation de désactivation d'un contact.
/// </summary>
/// <param name="Id">Identifiant du contact à désactiver</param>
public record DeactivateContactRequest(Guid Id) : IRequest;
