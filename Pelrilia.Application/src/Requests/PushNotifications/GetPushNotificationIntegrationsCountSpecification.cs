/*
 * Builds a filter-only specification over push notification integrations, used for counting
 * matches. Each argument adds a Where clause only when it is set, and the clauses combine with
 * AND.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

internal class GetPushNotificationIntegrationsCountSpecification : Specification<PushNotificationIntegration>
{
    public GetPushNotificationIntegrationsCountSpecification(
        string provider,
        bool? isEnabled,
        string tenantId,
        Guid? operatorId,
        string operatorName)
    {
        // An empty tenantId adds no tenant filter, so the count then spans every tenant.
        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(i => i.TenantId == tenantId);
        }

        if (operatorId.HasValue)
        {
            Query.Where(i => i.OperatorId == operatorId.Value);
        }

        if (!string.IsNullOrWhiteSpace(operatorName))
        {
            // Compares lower-cased names as a substring, so "north" matches "North Hub".
            // Integrations without an operator never match.
            Query.Where(i => i.Operator != null && i.Operator.Name.ToLower().Contains(operatorName.ToLower()));
        }

        if (!string.IsNullOrEmpty(provider))
        {
            Query.Where(i => i.Provider == provider);
        }

        if (isEnabled.HasValue)
        {
            Query.Where(i => i.IsEnabled == isEnabled.Value);
        }
    }
}
