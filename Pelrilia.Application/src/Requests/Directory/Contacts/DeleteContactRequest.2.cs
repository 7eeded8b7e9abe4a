using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Sollicitation de suppression d'un contact.
/// </summary>
/// <param name="Id">Identifiant du contact à supprimer</param>
public record DeleteContactRequest(Guid Id) : IRequest;
