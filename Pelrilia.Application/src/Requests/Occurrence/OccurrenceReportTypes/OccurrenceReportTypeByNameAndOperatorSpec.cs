/*
 * Matches the report type with a given name under a given operator, comparing names
 * case-insensitively by lowercasing both sides. It is marked single-result.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class OccurrenceReportTypeByNameAndOperatorSpec : Specification<OccurrenceReportType>, ISingleResultSpecification<OccurrenceReportType>
{
    public OccurrenceReportTypeByNameAndOperatorSpec(string name, Guid operatorId)
    {
        Query.Where(x => x.Name.ToLower() == name.ToLower() && x.OperatorId == operatorId);
    }
}
