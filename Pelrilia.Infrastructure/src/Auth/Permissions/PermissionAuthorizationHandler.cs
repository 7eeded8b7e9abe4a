/*
 * Decides a PermissionRequirement by loading the distinct permission claim values of every role
 * the user holds, through the per-user cache, and succeeding when the required name is among them.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Common.Caching;
using Pelrilia.Infrastructure.Persistence.Context;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Auth.Permissions;

/// <summary>
/// Reads the permission claims of the user's roles from the database, cached per user under the
/// "permissions" key that IUserService.InvalidatePermissionCacheAsync clears.
/// </summary>
internal class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
{
    private readonly ApplicationDbContext _db;
    private readonly ICacheService _cache;
    private readonly ICacheKeyService _cacheKeys;

    public PermissionAuthorizationHandler(ApplicationDbContext db, ICacheService cache, ICacheKeyService cacheKeys) =>
        (_db, _cache, _cacheKeys) = (db, cache, cacheKeys);

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userId is null)
        {
            // With no user id claim, Succeed is never called, so the requirement stays unmet.
            return;
        }

        // On a cache miss, only permission-type role claims whose role is linked to this user in
        // UserRoles are read, each value once.
        var permissions = await _cache.GetOrSetAsync(
            _cacheKeys.GetCacheKey("permissions", userId),
            () => _db.RoleClaims
                .Where(c => c.ClaimType == PelriliaClaims.Permission
                    && _db.UserRoles.Any(ur => ur.UserId == userId && ur.RoleId == c.RoleId))
                .Select(c => c.ClaimValue!)
                .Distinct()
                .ToListAsync());

        // This is a case-sensitive list match, and a null list counts as no permissions.
        if (permissions?.Contains(requirement.Permission) == true)
        {
            context.Succeed(requirement);
        }
    }
}
