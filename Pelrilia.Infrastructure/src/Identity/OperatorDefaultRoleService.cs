/*
 * Finds or creates each operator's default role, records its id on the operator's organization
 * row, and reads that recorded role back. The ensure path looks up the role first by the stored
 * id, then by the built internal name, then by display name, and creates it only when all three
 * miss. It then stores the id on the tracked organization and adds any missing basic permission
 * claims. The read path uses only the stored id and never writes. Both paths return null for an
 * empty or unknown operator id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Identity.Roles;
using Pelrilia.Domain.Schema;
using Pelrilia.Infrastructure.Persistence.Context;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Identity;

/// <summary>
/// Handles default role ensuring & retrieval for operators.
/// </summary>
internal sealed class OperatorDefaultRoleService : IOperatorDefaultRoleService, IScopedService
{
    public const string DefaultDisplayName = "Default";
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly ApplicationDbContext _db;

    public OperatorDefaultRoleService(RoleManager<ApplicationRole> roleManager, ApplicationDbContext db)
    {
        _roleManager = roleManager;
        _db = db;
    }

    public async Task<OperatorDefaultRoleInfo?> EnsureDefaultRoleAsync(Guid operatorId, CancellationToken cancellationToken = default)
    {
        if (operatorId == Guid.Empty) return null;
        // Loaded with tracking so that setting DefaultRoleId further down is saved by
        // SaveChangesAsync.
        var operatorEntity = await _db.Organizations.AsTracking().FirstOrDefaultAsync(o => o.Id == operatorId, cancellationToken).ConfigureAwait(false);
        if (operatorEntity == null) return null;
        // Built from the operator id and the Default display name, and used both as a lookup key
        // and as the name of a newly created role.
        var expectedInternalName = OperatorRoleNames.BuildInternalName(operatorId, DefaultDisplayName);
        ApplicationRole? role = null;
        if (!string.IsNullOrWhiteSpace(operatorEntity.DefaultRoleId))
        {
            // The operator id check stops a stored id that points to another operator's role from
            // being accepted.
            role = await _roleManager.Roles.FirstOrDefaultAsync(r => r.Id == operatorEntity.DefaultRoleId && r.OperatorId == operatorId, cancellationToken).ConfigureAwait(false);
        }
        if (role == null)
        {
            role = await _roleManager.Roles.FirstOrDefaultAsync(r => r.OperatorId == operatorId && r.Name == expectedInternalName, cancellationToken).ConfigureAwait(false);
        }
        // Catches a role that carries the Default display name under a different internal name.
        if (role == null)
        {
            // fallback to display name search
            role = await _roleManager.Roles.FirstOrDefaultAsync(r => r.OperatorId == operatorId && r.DisplayName == DefaultDisplayName, cancellationToken).ConfigureAwait(false);
        }
        if (role == null)
        {
            // Reached only when all three lookups miss; a failed creation throws with the joined
            // error descriptions before anything is stored on the organization.
            role = new ApplicationRole(expectedInternalName, description: "Default operator role")
            {
                OperatorId = operatorId,
                DisplayName = DefaultDisplayName,
                AccountType = Pelrilia.Shared.Authorization.RoleAccountType.OperatorUser
            };
            var createResult = await _roleManager.CreateAsync(role).ConfigureAwait(false);
            if (!createResult.Succeeded)
                throw new InvalidOperationException($"Failed to create default role for operator '{operatorId}': {string.Join("; ", createResult.Errors.Select(e => e.Description))}");
        }
        else if (string.IsNullOrWhiteSpace(role.DisplayName))
        {
            // A role found by id or name may lack a display name, so it is filled in for the
            // returned info and for later display-name lookups.
            role.DisplayName = DefaultDisplayName;
            await _roleManager.UpdateAsync(role).ConfigureAwait(false);
        }
        // Ordinal comparison: the organization is saved only when the stored id differs, for
        // example when it is empty or names a role that did not match, so repeat calls skip this
        // save.
        if (!string.Equals(operatorEntity.DefaultRoleId, role.Id, StringComparison.Ordinal))
        {
            operatorEntity.DefaultRoleId = role.Id;
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Ensure the default role has all basic permissions
        await EnsureOperatorPermissionsAsync(role, cancellationToken).ConfigureAwait(false);

        // RoleName falls back to the expected internal name when the role has no name.
        return new OperatorDefaultRoleInfo
        {
            RoleId = role.Id,
            RoleName = role.Name ?? expectedInternalName,
            DisplayName = role.DisplayName ?? DefaultDisplayName
        };
    }

    /// <summary>
    /// Read-only counterpart that never creates, repairs or saves, and returns null when no default
    /// role id is stored or that id no longer matches a role of this operator.
    /// </summary>
    public async Task<OperatorDefaultRoleInfo?> GetDefaultRoleForDocumentMappingAsync(Guid operatorId, CancellationToken cancellationToken = default)
    {
        if (operatorId == Guid.Empty)
            return null;

        // No tracking, since nothing is modified here.
        var operatorEntity = await _db.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == operatorId, cancellationToken)
            .ConfigureAwait(false);

        if (operatorEntity == null)
            return null;

        // If no default role is configured, return null
        if (string.IsNullOrWhiteSpace(operatorEntity.DefaultRoleId))
            return null;

        var role = await _roleManager.Roles
            .FirstOrDefaultAsync(r => r.Id == operatorEntity.DefaultRoleId && r.OperatorId == operatorId, cancellationToken)
            .ConfigureAwait(false);

        if (role == null)
            return null;

        // Unlike the ensure path, a missing role name becomes an empty string here.
        return new OperatorDefaultRoleInfo
        {
            RoleId = role.Id,
            RoleName = role.Name ?? string.Empty,
            DisplayName = role.DisplayName ?? DefaultDisplayName
        };
    }

    /// <summary>
    /// Adds only the basic permissions the role lacks, so once all of them are present further
    /// calls change nothing.
    /// </summary>
    private async Task EnsureOperatorPermissionsAsync(ApplicationRole role, CancellationToken cancellationToken)
    {
        // Get current permissions for this role
        var currentClaims = await _roleManager.GetClaimsAsync(role).ConfigureAwait(false);
        // Only claims of type permission with a non-blank value count; for example, if the role
        // holds two of five basic permissions, the other three are added.
        var currentPermissions = currentClaims
            .Where(c => c.Type == "permission" && !string.IsNullOrWhiteSpace(c.Value))
            .Select(c => c.Value)
            .ToHashSet(StringComparer.Ordinal);

        // Add missing basic permissions
        var missingPermissions = WingsManPermissions.Basic
            .Select(p => p.Name)
            .Where(p => !currentPermissions.Contains(p))
            .ToList();

        // The early return skips the final save when nothing was added.
        if (missingPermissions.Count == 0)
            return;

        // Adding stops at the first failing permission, so the later ones are not attempted; after
        // the loop, SaveChangesAsync persists pending changes in the shared context.
        foreach (var permission in missingPermissions)
        {
            var result = await _roleManager.AddClaimAsync(
                role,
                new System.Security.Claims.Claim("permission", permission)
            ).ConfigureAwait(false);

            if (!result.Succeeded)
            {
                throw new InvalidOperationException(
                    $"Failed to add permission '{permission}' to role '{role.Name}': " +
                    string.Join("; ", result.Errors.Select(e => e.Description))
                );
            }
        }

        // Persist claim changes
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
