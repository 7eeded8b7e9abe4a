/*
 * Turns a permission attribute on an action into an authorization policy name and builds that
 * policy on request. The provider takes names starting with "Permissions." and returns a policy
 * that needs a signed-in user plus a PermissionRequirement carrying the whole name, which
 * PermissionAuthorizationHandler then checks. Other policy names, and the default and fallback
 * policies, come from the framework's default provider, built over the same options.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Auth.Permissions;

/// <summary>
/// Allows the action only to users whose roles hold "Permissions.{resource}.{action}".
/// </summary>
public class MustHavePermissionAttribute : AuthorizeAttribute
{
    public MustHavePermissionAttribute(string action, string resource) =>
        Policy = WingsManPermission.NameFor(action, resource);
}

internal class PermissionRequirement : IAuthorizationRequirement
{
    public PermissionRequirement(string permission) => Permission = permission;

    public string Permission { get; }
}

/// <summary>
/// Makes a policy for every "Permissions." name on demand; other names go to the default provider.
/// </summary>
internal class PermissionPolicyProvider : IAuthorizationPolicyProvider
{
    private readonly DefaultAuthorizationPolicyProvider _fallback;

    public PermissionPolicyProvider(IOptions<AuthorizationOptions> options) =>
        _fallback = new DefaultAuthorizationPolicyProvider(options);

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => _fallback.GetDefaultPolicyAsync();

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() => _fallback.GetFallbackPolicyAsync();

    /// <summary>
    /// The prefix test ignores case, and a new policy object is built on each lookup.
    /// </summary>
    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName) =>
        policyName.StartsWith("Permissions.", StringComparison.OrdinalIgnoreCase)
            ? Task.FromResult<AuthorizationPolicy?>(new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(policyName))
                .Build())
            : _fallback.GetPolicyAsync(policyName);
}
