/*
 * Selects one page of notifications for the list handler. It applies the same ANDed optional
 * filters as the count specification, loads the Operator navigation so the operator name can be
 * read, and orders by newest CreatedOn first.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

internal class GetPushNotificationsSpecification : Specification<Notification>
{
    public GetPushNotificationsSpecification(
        Guid? operatorId,
        string? type,
        string? messageType,
        string? module,
        bool? isActive,
        DateTime? fromDate,
        DateTime? toDate,
        string? tenantId,
        int pageNumber,
        int pageSize)
    {
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(n => n.TenantId == tenantId);
        }

        if (operatorId.HasValue)
        {
            Query.Where(n => n.OperatorId == operatorId.Value);
        }

        if (!string.IsNullOrEmpty(type))
        {
            Query.Where(n => n.Type == type);
        }

        if (!string.IsNullOrEmpty(messageType))
        {
            Query.Where(n => n.MessageType == messageType);
        }

        if (!string.IsNullOrEmpty(module))
        {
            Query.Where(n => n.Module == module);
        }

        if (isActive.HasValue)
        {
            Query.Where(n => n.IsActive == isActive.Value);
        }

        if (fromDate.HasValue)
        {
            Query.Where(n => n.SentAt >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            Query.Where(n => n.SentAt <= toDate.Value);
        }

        Query.Include(n => n.Operator);
        // Ordering is set before paging, so each page is a slice of the newest-first sequence.
        Query.OrderByDescending(n => n.CreatedOn);

        // A non-positive pageSize turns paging off and returns every match. A pageNumber of 1 or
        // less skips nothing. For example, pageNumber 3 with pageSize 10 skips 20 rows and takes
        // 10.
        if (pageSize > 0)
        {
            if (pageNumber > 1)
            {
                Query.Skip((pageNumber - 1) * pageSize);
            }

            Query.Take(pageSize);
        }
    }
}
