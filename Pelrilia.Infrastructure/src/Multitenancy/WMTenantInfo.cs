/*
 * A tenant record; the non-empty constructor is the one that starts it active.
 */
using Finbuckle.MultiTenant.Abstractions;

namespace Pelrilia.Infrastructure.Multitenancy;

/// <summary>
/// A tenant: stored in MultiTenancy.Tenants; every tenant's data shares one database.
/// </summary>
public class WMTenantInfo : ITenantInfo
{
    /// <summary>
    /// Leaves IsActive false, unlike the other constructor.
    /// </summary>
    public WMTenantInfo()
    {
    }

    public WMTenantInfo(string id, string name, string adminEmail, Guid? subscriptionPlanId = null)
    {
        Id = id;
        Name = name;
        AdminEmail = adminEmail;
        SubscriptionPlanId = subscriptionPlanId;
        // New tenants start active, so TenantMiddleware lets their requests through.
        IsActive = true;
    }

    public string Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    public string AdminEmail { get; set; } = default!;
    public bool IsActive { get; set; }
    public Guid? SubscriptionPlanId { get; set; }
}
