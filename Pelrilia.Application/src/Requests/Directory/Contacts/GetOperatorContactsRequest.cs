/*
 * Names the operator whose Operator-type contacts are requested.
 */
using Pelrilia.Application.Dto;
using MediatR;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetOperatorContactsRequest : IRequest<List<OperatorContactDto>>
{
    public Guid OperatorId { get; set; }
}
