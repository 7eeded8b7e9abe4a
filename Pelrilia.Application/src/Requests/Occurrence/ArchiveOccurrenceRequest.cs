using MediatR;

namespace Pelrilia.Application.Requests.Occurrence;

/// <summary>
/// Request to archive an occurrence
/// </summary>
public class ArchiveOccurrenceRequest : IRequest<Guid>
{
    /// <summary>
    /// Identifies the occurrence to archive; handling returns this same ID.
    /// </summary>
    public Guid Id { get; }

    public ArchiveOccurrenceRequest(Guid id)
    {
        Id = id;
    }
}
