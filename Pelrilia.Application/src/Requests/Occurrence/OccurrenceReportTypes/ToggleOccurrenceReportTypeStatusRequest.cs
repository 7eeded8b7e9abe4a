/*
 * Immutable MediatR request carrying one Guid id, set only through the constructor, answered with
 * a Guid.
 */
using System;
using MediatR;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class ToggleOccurrenceReportTypeStatusRequest : IRequest<Guid>
{
    public Guid Id { get; }

    public ToggleOccurrenceReportTypeStatusRequest(Guid id)
    {
        Id = id;
    }
}
