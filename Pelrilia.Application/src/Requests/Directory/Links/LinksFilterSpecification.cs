/*
 * Builds the query for operator links. It is always limited to one tenant and loads the related
 * Operator. Each filter that is given narrows it further, and results are ordered by SortOrder,
 * then Title.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

public class LinksFilterSpecification : Specification<OperatorLink>
{
    public LinksFilterSpecification(string tenantId, Guid? operatorId, string? category, bool? isActive, string? keyword)
    {
        Query.Where(l => l.TenantId == tenantId);

        Query.Include(l => l.Operator);

        if (operatorId.HasValue)
            Query.Where(l => l.OperatorId == operatorId.Value);

        if (!string.IsNullOrEmpty(category))
            Query.Where(l => l.Category == category);

        if (isActive.HasValue)
            Query.Where(l => l.IsActive == isActive.Value);

        // Keyword matches a substring of Title, or of Description when that is non-null; a null or
        // empty category or keyword adds no filter.
        if (!string.IsNullOrEmpty(keyword))
            Query.Where(l => l.Title.Contains(keyword) || (l.Description != null && l.Description.Contains(keyword)));

        Query.OrderBy(l => l.SortOrder)
            .ThenBy(l => l.Title);
    }
}
