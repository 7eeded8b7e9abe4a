/*
 * MediatR request naming an occurrence by its read-only Guid; its handler replies with a Guid.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Occurrence;

public class UnarchiveOccurrenceRequest : IRequest<Guid>
{
    public Guid Id
    {
        get;
    }

    public UnarchiveOccurrenceRequest(Guid id)
    {
        Id = id;
    }
}
