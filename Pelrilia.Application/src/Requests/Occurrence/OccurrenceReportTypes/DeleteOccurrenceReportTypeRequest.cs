/*
 * MediatR request naming, by Guid, the occurrence report type to delete; the response is a Guid.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class DeleteOccurrenceReportTypeRequest(Guid id) : IRequest<Guid>
{
    public Guid Id { get; } = id;
}
