/*
 * Clears cached permissions when a user's roles or a role's permissions change, and handles two
 * event types. A user update clears only that user's cache, and only when its roles changed. A
 * role update whose permissions changed looks up every user in the role by its name and clears
 * each user's cache in turn.
 */
using Microsoft.AspNetCore.Identity;
using Pelrilia.Application.Common.Events;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Identity;

namespace Pelrilia.Infrastructure.Identity;

internal class InvalidateUserPermissionCacheHandler :
    IEventNotificationHandler<ApplicationUserUpdatedEvent>,
    IEventNotificationHandler<ApplicationRoleUpdatedEvent>
{
    private readonly IUserService _userService;
    private readonly UserManager<ApplicationUser> _userManager;

    public InvalidateUserPermissionCacheHandler(IUserService userService, UserManager<ApplicationUser> userManager)
    {
        _userService = userService;
        _userManager = userManager;
    }

    public async Task Handle(EventNotification<ApplicationUserUpdatedEvent> notification, CancellationToken cancellationToken)
    {
        if (notification.Event.RolesUpdated)
        {
            await _userService.InvalidatePermissionCacheAsync(notification.Event.UserId, cancellationToken);
        }
    }

    public async Task Handle(EventNotification<ApplicationRoleUpdatedEvent> notification, CancellationToken cancellationToken)
    {
        if (notification.Event.PermissionsUpdated)
        {
            var usersInRole = await _userManager.GetUsersInRoleAsync(notification.Event.RoleName);
            // The invalidations run one after another, so an exception stops the loop and later
            // users in the role keep their cached permissions.
            foreach (var user in usersInRole)
            {
                await _userService.InvalidatePermissionCacheAsync(user.Id, cancellationToken);
            }
        }
    }
}
