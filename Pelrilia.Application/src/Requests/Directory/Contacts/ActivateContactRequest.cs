using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Запрос на активацию контакта.
/// </summary>
/// <param name="Id">Идентификатор.</param>
public record ActivateContactRequest(Guid Id) : IRequest;
