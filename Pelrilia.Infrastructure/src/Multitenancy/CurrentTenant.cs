using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Multitenancy;

/// <summary>
/// The scoped ITenantInfo. Its Id is read when used, so it follows a background job's tenant,
/// then the signed-in user's tenant claim, then the "tenantid" header, then the "tenant" query
/// value, then the default tenant.
/// </summary>
internal class CurrentTenant : ITenantInfo
{
    public const string TenantHeader = "tenantid";
    public const string TenantQuery = "tenant";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IBackgroundJobTenantSetter _jobTenant;
    private readonly MultitenancySettings _settings;

    public CurrentTenant(IHttpContextAccessor httpContextAccessor, IBackgroundJobTenantSetter jobTenant, IOptions<MultitenancySettings> settings)
    {
        _httpContextAccessor = httpContextAccessor;
        _jobTenant = jobTenant;
        _settings = settings.Value;
    }

    public string? Id => ResolveTenantId(_httpContextAccessor.HttpContext, _jobTenant.GetCurrentTenantId(), _settings);

    internal static string ResolveTenantId(HttpContext? context, string? jobTenantId, MultitenancySettings settings)
    {
        if (!string.IsNullOrEmpty(jobTenantId))
        {
            return jobTenantId;
        }

        var claimTenant = context?.User.FindFirst(PelriliaClaims.Tenant)?.Value;
        if (!string.IsNullOrEmpty(claimTenant))
        {
            return claimTenant;
        }

        string? headerTenant = context?.Request.Headers[TenantHeader];
        if (string.IsNullOrWhiteSpace(headerTenant))
        {
            // A link in an e-mail names its tenant in the query (confirm-email?tenant=...).
            headerTenant = context?.Request.Query[TenantQuery];
        }

        return !string.IsNullOrWhiteSpace(headerTenant)
            ? headerTenant.Trim()
            : settings.DefaultTenantId ?? MultitenancyConstants.Root.Id;
    }
}

public static class MultitenancyConstants
{
    public static class Root
    {
        public const string Id = "pelrilia";
        public const string Name = "Root";
    }
}
