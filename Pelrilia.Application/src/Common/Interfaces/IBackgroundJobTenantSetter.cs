namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Interface for setting tenant context in background jobs.
/// </summary>
public interface IBackgroundJobTenantSetter
{
    /// <summary>
    /// Sets the tenant ID for the current background job context.
    /// </summary>
    void SetTenantId(string tenantId);

    /// <summary>
    /// Gets the current tenant ID.
    /// </summary>
    string GetCurrentTenantId();
}
