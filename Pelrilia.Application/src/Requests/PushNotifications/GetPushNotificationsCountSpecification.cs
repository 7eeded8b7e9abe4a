/*
 * Counts notifications under the same filters as GetPushNotificationsSpecification, but without
 * paging, ordering or Include. This makes the handler's total cover every matching row rather than
 * one page. Each set argument adds an ANDed Where, and the filter list must stay in step with the
 * list specification or the count and the page disagree.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

internal class GetPushNotificationsCountSpecification : Specification<Notification>
{
    public GetPushNotificationsCountSpecification(
        Guid? operatorId,
        string? type,
        string? messageType,
        string? module,
        bool? isActive,
        DateTime? fromDate,
        DateTime? toDate,
        string? tenantId)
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
            // Both bounds are inclusive: when fromDate equals toDate, only notifications sent at
            // that exact instant remain.
            Query.Where(n => n.SentAt >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            Query.Where(n => n.SentAt <= toDate.Value);
        }
    }
}
