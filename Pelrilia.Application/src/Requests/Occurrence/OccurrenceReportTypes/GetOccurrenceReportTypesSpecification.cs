/*
 * Builds a filtered, sorted and paged query over occurrence report types from a list request. Each
 * optional filter (operator, search text, active flag) adds its own Where, so the filters that are
 * present combine with AND. SortBy and SortDirection choose the primary ordering, with SortOrder
 * and/or Name as tie-breakers. The Operator navigation is included, and paging is applied last.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class GetOccurrenceReportTypesSpecification : Specification<OccurrenceReportType>
{
    public GetOccurrenceReportTypesSpecification(GetOccurrenceReportTypesRequest request)
    {
        if (request.OperatorId.HasValue)
        {
            Query.Where(x => x.OperatorId == request.OperatorId.Value);
        }

        // The search term matches against Name or Description. Rows with a null Description can
        // only match on Name.
        if (!string.IsNullOrEmpty(request.SearchTerm))
        {
            Query.Where(x => 
                x.Name.Contains(request.SearchTerm) ||
                (x.Description != null && x.Description.Contains(request.SearchTerm)));
        }

        if (request.IsActive.HasValue)
        {
            Query.Where(x => x.IsActive == request.IsActive.Value);
        }

        // Apply sorting
        if (!string.IsNullOrEmpty(request.SortBy))
        {
            // Only "DESC", in any letter case, gives descending order. Null, "ASC" or any other
            // text gives ascending.
            var isDescending = string.Equals(request.SortDirection, "DESC", StringComparison.OrdinalIgnoreCase);

            // SortBy is lowercased before matching, so "Name", "NAME" and "name" all pick the same
            // case.
            switch (request.SortBy.ToLower())
            {
                case "name":
                    if (isDescending)
                    {
                        // Descending by name also reverses the SortOrder tie-breaker, while the
                        // other descending cases keep their Name tie-breaker ascending.
                        Query.OrderByDescending(x => x.Name).ThenByDescending(x => x.SortOrder);
                    }
                    else
                    {
                        Query.OrderBy(x => x.Name).ThenBy(x => x.SortOrder);
                    }
                    break;
                case "sortorder":
                    if (isDescending)
                    {
                        Query.OrderByDescending(x => x.SortOrder).ThenBy(x => x.Name);
                    }
                    else
                    {
                        Query.OrderBy(x => x.SortOrder).ThenBy(x => x.Name);
                    }
                    break;
                case "createdon":
                    if (isDescending)
                    {
                        Query.OrderByDescending(x => x.CreatedOn).ThenBy(x => x.Name);
                    }
                    else
                    {
                        Query.OrderBy(x => x.CreatedOn).ThenBy(x => x.Name);
                    }
                    break;
                case "isactive":
                    if (isDescending)
                    {
                        // In ascending order, false sorts before true, so inactive types come
                        // first. Descending puts active types first.
                        Query.OrderByDescending(x => x.IsActive).ThenBy(x => x.SortOrder).ThenBy(x => x.Name);
                    }
                    else
                    {
                        Query.OrderBy(x => x.IsActive).ThenBy(x => x.SortOrder).ThenBy(x => x.Name);
                    }
                    break;
                // An unrecognised SortBy falls back to the same order used when no SortBy is
                // given.
                default:
                    Query.OrderBy(x => x.SortOrder).ThenBy(x => x.Name);
                    break;
            }
        }
        else
        {
            Query.OrderBy(x => x.SortOrder).ThenBy(x => x.Name);
        }

        Query.Include(x => x.Operator);

        // For example, PageNumber 3 and PageSize 20 skip 40 rows and return rows 41 to 60 of the
        // filtered, ordered result.
        Query
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize);
    }
}
