/*
 * Asks for one operator's contacts of a single type; Type starts as an empty string.
 */
using Pelrilia.Application.Dto;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactsByTypeRequest : IRequest<List<OperatorContactDto>>
{
    public Guid OperatorId { get; set; }
    public string Type { get; set; } = string.Empty;
}
