/*
 * MediatR request holding an occurrence Guid, set once in the constructor; its handler replies
 * with an OccurrenceDto.
 */
using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence;

// ---------- Get Occurrence By Id Request ----------
public class GetOccurrenceByIdRequest : IRequest<OccurrenceDto>
{
    public Guid Id { get; }

    public GetOccurrenceByIdRequest(Guid id)
    {
        Id = id;
    }
}
