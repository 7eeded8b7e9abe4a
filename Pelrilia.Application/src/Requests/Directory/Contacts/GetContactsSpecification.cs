/*
 * Turns a list request into one tenant-scoped query. Each filter that is set adds a Where, and all
 * of them are ANDed. Rows are then sorted by type, sort order and name, cut to one page, and
 * loaded with their Operator.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class GetContactsSpecification : Specification<OperatorContact>
{
    public GetContactsSpecification(GetContactsRequest request, string tenantId)
    {
        Query
            .Where(c => c.TenantId == tenantId);

        // Guid.Empty is treated like null and adds no operator filter.
        if (request.OperatorId != null && request.OperatorId != Guid.Empty)
        {
            Query.Where(c => c.OperatorId == request.OperatorId.Value);
        }

        if (!string.IsNullOrEmpty(request.Type))
        {
            Query.Where(c => c.Type == request.Type);
        }

        if (!string.IsNullOrEmpty(request.Category))
        {
            Query.Where(c => c.Category == request.Category);
        }

        if (request.IsActive.HasValue)
        {
            Query.Where(c => c.IsActive == request.IsActive.Value);
        }

        if (!string.IsNullOrEmpty(request.SearchTerm))
        {
            // Both sides are lowered, so matching ignores case; null phone, email or title fields
            // are skipped.
            var searchTerm = request.SearchTerm.ToLower();

            Query.Where(c =>
                c.Name.ToLower().Contains(searchTerm) ||
                (c.Phone != null && c.Phone.ToLower().Contains(searchTerm)) ||
                (c.Email != null && c.Email.ToLower().Contains(searchTerm)) ||
                (c.Title != null && c.Title.ToLower().Contains(searchTerm)));
        }

        Query.Include(c => c.Operator);
        // Paging skips (PageNumber - 1) * PageSize rows: page 3 of size 20 skips 40 and takes the
        // next 20.
        Query.OrderBy(c => c.Type)
            .ThenBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize);
    }
}
