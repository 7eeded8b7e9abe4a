/*
 * Updates a user's role memberships from a list of role entries, each matched by id or else by
 * name and then enabled or disabled. Before any change it guards the Admin role against removal
 * below a minimum count or from a fixed root account. For each entry it rejects roles tied to an
 * operator other than the user's. Enabling the Operator role stores the request's operator id on
 * the user, which is saved once after the loop, and an update event is then published.
 */
using System.Linq;
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Pelrilia.Application.Common.Events;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Mailing;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Identity.Tokens;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Application.Notifications;
using Pelrilia.Domain.Constants;
using Pelrilia.Domain.Identity;
using Pelrilia.Infrastructure.Common;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Identity;
internal partial class UserService : IUserService, ITransientService
{
    public async Task<string> AssignRolesAsync(string userId, UserRolesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        var user = await _userManager.Users.Where(u => u.Id == userId).FirstOrDefaultAsync(cancellationToken);

        _ = user ?? throw new NotFoundException(_localizer["User Not Found."]);

        var adminRoleForCheck = await _roleManager.FindByNameAsync("Admin");

        // The guard applies only when the user currently holds Admin and some disabled entry names
        // Admin, by id when one is given or else by case-insensitive name.
        if (await _userManager.IsInRoleAsync(user, "Admin")
            && request.UserRoles.Any(a => !a.Enabled && (string.IsNullOrWhiteSpace(a.RoleId)
                ? string.Equals(a.RoleName, "Admin", StringComparison.OrdinalIgnoreCase)
                : a.RoleId == adminRoleForCheck.Id)))
        {
            int adminCount = (await _userManager.GetUsersInRoleAsync("Admin")).Count;
            // The fixed root account is blocked only on one fixed tenant id, and on other tenants
            // it skips the count check. Other users need more than two admins: with 3, removal
            // proceeds and leaves 2, and with 2 it throws.
            if (user.Email == "root.admin@tenant.example")
            {
                if (_currentTenant.Id == "pelrilia")
                {
                    throw new ConflictException(_localizer["Cannot Remove Admin Role From Root Tenant Admin."]);
                }
            }
            else if (adminCount <= 2)
            {
                throw new ConflictException(_localizer["Tenant should have at least 2 Admins."]);
            }
        }

        bool operatorRoleSelected = false;

        foreach (var userRole in request.UserRoles)
        {
            // The id takes precedence over the name, and an entry with neither, or whose role
            // isn't found, is skipped below.
            var role = !string.IsNullOrWhiteSpace(userRole.RoleId)
                ? await _roleManager.FindByIdAsync(userRole.RoleId)
                : string.IsNullOrWhiteSpace(userRole.RoleName)
                    ? null
                    : await _roleManager.FindByNameAsync(userRole.RoleName);

            if (role?.Name is null) continue;
            string roleName = role.Name;

            // The user's operator id is read as it stands at this point, so an Operator entry
            // handled earlier in the loop already changes which operator roles later entries may
            // use.
            if (role.OperatorId is not null
                && (string.IsNullOrEmpty(user.OperatorId) || !Guid.TryParse(user.OperatorId, out var currentOperatorForRole) || currentOperatorForRole != role.OperatorId.Value))
            {
                throw new ConflictException(_localizer["Cannot assign a role that belongs to another operator."]);
            }

            if (userRole.Enabled)
            {
                if (role.OperatorId.HasValue)
                {
                    var tenantOperatorId = role.OperatorId.Value;
                    var existingUserRoleNames = await _userManager.GetRolesAsync(user);
                    // Keeps at most one role per operator: if the user holds A and B of operator
                    // X, enabling C of X removes A and B.
                    foreach (var existingRoleName in existingUserRoleNames)
                    {
                        var existingRole = await _roleManager.FindByNameAsync(existingRoleName);
                        if (existingRole is null || existingRole.OperatorId != tenantOperatorId)
                        {
                            continue;
                        }

                        if (string.Equals(existingRole.Id, role.Id, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        await _userManager.RemoveFromRoleAsync(user, existingRoleName);
                    }
                }

                // Checked first so that re-enabling a role the user already holds doesn't attempt
                // a duplicate add.
                if (!await _userManager.IsInRoleAsync(user, roleName))
                {
                    await _userManager.AddToRoleAsync(user, roleName);
                }

                if (roleName.Equals("Operator", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(request.OperatorId))
                    {
                        throw new CustomException(_localizer["OperatorId is required when assigning the Operator role."]);
                    }

                    user.OperatorId = request.OperatorId.Trim();
                    operatorRoleSelected = true;
                }
            }
            else
            {
                await _userManager.RemoveFromRoleAsync(user, roleName);
            }
        }

        // Role changes go through the UserManager calls above, and only the operator id edit needs
        // this explicit update.
        if (operatorRoleSelected)
        {
            await _userManager.UpdateAsync(user);
        }

        await _events.PublishAsync(new ApplicationUserUpdatedEvent(user.Id, true));
        return _localizer["User Roles Updated Successfully."];
    }
}
