using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// Specification for getting FCM integration by tenant.
/// Returns integrations that are FCM provider, enabled, and optionally match the tenant.
/// </summary>
internal class GetFcmIntegrationByTenantSpecification : Specification<PushNotificationIntegration>
{
    /// <summary>
    /// Both Where calls are combined with AND; the provider string must match exactly, including
    /// case.
    /// </summary>
    public GetFcmIntegrationByTenantSpecification(string tenantId)
    {
        // Filter by FCM provider and enabled state
        Query.Where(i => i.Provider == "FCM" && i.IsEnabled);

        // Filter by tenant if specified
        if (!string.IsNullOrEmpty(tenantId))
        {
            // With a null or empty tenant id no tenant filter is applied, so enabled FCM
            // integrations of every tenant match.
            Query.Where(i => i.TenantId == tenantId);
        }
    }
}
