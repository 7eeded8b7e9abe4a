/*
 * MediatR query for one occurrence report type by Guid, answered with an OccurrenceReportTypeDto.
 */
using MediatR;

using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class GetOccurrenceReportTypeByIdRequest(Guid id) : IRequest<OccurrenceReportTypeDto>
{
    public Guid Id { get; } = id;
}
