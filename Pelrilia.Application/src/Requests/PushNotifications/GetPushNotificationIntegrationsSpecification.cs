/*
 * Builds a query for push notification integrations: it filters on the optional criteria, loads
 * each integration's Operator, sorts newest first by CreatedOn, and can return one page of the
 * result.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

/// <summary>
/// Specification for getting paginated push notification integrations.
/// </summary>
internal class GetPushNotificationIntegrationsSpecification : Specification<PushNotificationIntegration>
{
    public GetPushNotificationIntegrationsSpecification(
        string? provider,
        bool? isEnabled,
        string? tenantId,
        Guid? operatorId,
        string? operatorName,
        int pageNumber,
        int pageSize)
    {
        ApplyFilters(provider, isEnabled, tenantId, operatorId, operatorName);

        Query.Include(i => i.Operator);
        Query.OrderByDescending(i => i.CreatedOn);

        // A page size of zero or less turns paging off, so every match is returned. A page number
        // of 1 or less gives the first page. For example, page 3 with size 20 skips 40 rows and
        // takes 20.
        if (pageSize > 0)
        {
            if (pageNumber > 1)
            {
                Query.Skip((pageNumber - 1) * pageSize);
            }
            Query.Take(pageSize);
        }
    }

    protected void ApplyFilters(string? provider, bool? isEnabled, string? tenantId, Guid? operatorId, string? operatorName)
    {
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
            // Both sides are lowercased, so the name match ignores case. The null check leaves out
            // integrations that have no Operator.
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
