/*
 * Selects the report-number sequence row for one operator and year; OccurrenceReportNumberService
 * reads and advances it.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Services;

public class GetOperatorYearSequenceSpecification : Specification<OccurrenceReportSequence>
{
    public GetOperatorYearSequenceSpecification(Guid operatorId, int year)
    {
        Query.Where(s => s.OperatorId == operatorId && s.Year == year);
    }
}
