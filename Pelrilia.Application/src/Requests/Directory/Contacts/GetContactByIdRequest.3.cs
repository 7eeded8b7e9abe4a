/*
 * Names a single contact, by identifier, to be fetched as a DTO.
 */
using Pelrilia.Application.Dto;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactByIdRequest : IRequest<OperatorContactDto>
{
    public Guid Id { get; set; }
}
