namespace Pelrilia.Infrastructure.Multitenancy;

public class MultitenancySettings
{
    /// <summary>The tenant used when a request names none (the root tenant).</summary>
    public string? DefaultTenantId { get; set; }

    /// <summary>The e-mail of the root tenant's admin user, seeded at start.</summary>
    public string RootAdminEmail { get; set; } = string.Empty;

    /// <summary>The first password of each tenant's seeded admin user.</summary>
    public string DefaultAdminPassword { get; set; } = string.Empty;
}
