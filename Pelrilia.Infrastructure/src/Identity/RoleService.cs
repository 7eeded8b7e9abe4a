/*
 * Manages identity roles of two kinds: global roles, which have no OperatorId, and operator-scoped
 * roles, which do. It works through ASP.NET Core Identity's RoleManager and UserManager, plus
 * direct ApplicationDbContext queries on Organizations, RoleClaims, SyncedDocuments and
 * RoleDocumentAccess. Callers in the "Admin" role reach every role. Other callers are held to the
 * operator parsed from ICurrentUser.GetOperatorId by three private guards, which each public
 * method calls after loading the role and before reading or changing it. Reads go through
 * MapToRoleDto, which adds the operator's name and default-role flag. Successful writes publish
 * role events, and newly saved document assignments are reported to the document sync service.
 */
using System.Net;
using Pelrilia.Application.Common.Events;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Identity;
using Pelrilia.Application.Identity.Roles;
using Pelrilia.Domain.Identity;
using Pelrilia.Domain.Schema;
using Pelrilia.Infrastructure.Persistence.Context;
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Identity;

internal class RoleService : IRoleService, ITransientService
{
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Used beside the Identity managers for data they don't expose: organizations, raw role
    /// claims, synced documents and role document access rows.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly IStringLocalizer<RoleService> _localizer;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Only its Id is read, to decide whether "Permissions.Root." entries may be granted.
    /// </summary>
    private readonly ITenantInfo _currentTenant;
    private readonly IEventPublisher _events;
    /// <summary>
    /// Told which documents were newly granted to a role, and only after those grants are saved.
    /// </summary>
    private readonly IDocumentSyncNotificationService _documentSyncNotificationService;

    public RoleService(
        RoleManager<ApplicationRole> roleManager,
        UserManager<ApplicationUser> userManager,
        ApplicationDbContext db,
        IStringLocalizer<RoleService> localizer,
        ICurrentUser currentUser,
        ITenantInfo currentTenant,
        IEventPublisher events,
        IDocumentSyncNotificationService documentSyncNotificationService)
    {
        _roleManager = roleManager;
        _userManager = userManager;
        _db = db;
        _localizer = localizer;
        _currentUser = currentUser;
        _currentTenant = currentTenant;
        _events = events;
        _documentSyncNotificationService = documentSyncNotificationService;
    }

    /// <summary>
    /// Builds one composed query from three optional filters: role name, operator and
    /// operator-scoped-only. Global roles always pass the final filter, while scoped roles pass
    /// only if their operator is active. When an operator is requested, an OperatorAdmin role is
    /// appended, and the result is sorted with OperatorAdmin roles first.
    /// </summary>
    public async Task<List<RoleDto>> GetListAsync(
        string? role,
        Guid? operatorId,
        bool operatorScopedOnly,
        CancellationToken cancellationToken)
    {
        // A non-admin needs a parseable operator claim and may not ask for another operator. A
        // null operatorId is replaced with the caller's own, so non-admins always get an
        // operator-filtered list.
        if (!_currentUser.IsInRole("Admin"))
        {
            var oidStr = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(oidStr) ||
                !Guid.TryParse(oidStr, out var myOperatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            if (operatorId.HasValue && operatorId.Value != myOperatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }

            operatorId = myOperatorId;
        }

        // Filters below only compose the query. Apart from the operator existence check, nothing
        // hits the database until ToListAsync.
        IQueryable<ApplicationRole> query = _roleManager.Roles;

        // Left as an unexecuted IQueryable so that Contains in the later filter is translated into
        // a subquery instead of loading the ids first.
        var activeOperators = _db.Organizations
            .AsNoTracking()
            .Where(o => o.IsActive)
            .Select(o => o.Id);

        if (!string.IsNullOrWhiteSpace(role))
        {
            // Trimmed and uppercased to compare with NormalizedName, so " operator " and
            // "OPERATOR" match the same rows.
            string normalizedRole = role.Trim().ToUpperInvariant();

            // For example, role "operator" becomes "OPERATOR" and keeps the role with that
            // normalized name plus every role that has an OperatorId, whatever its name. Any other
            // value matches by name alone.
            if (normalizedRole == "Operator".ToUpperInvariant())
            {
                query = query.Where(r =>
                    r.NormalizedName == normalizedRole||
                    r.OperatorId!=null);
            }
            else
            {
                query = query.Where(r =>
                    r.NormalizedName == normalizedRole);
            }
        }

        if (operatorId.HasValue)
        {
            var op = operatorId.Value;

            // An unknown or inactive operator gives an empty list, not an error. This applies to
            // non-admins whose own operator is inactive too.
            bool opExists = await _db.Organizations
                .AsNoTracking()
                .AnyAsync(o => o.Id == op && o.IsActive, cancellationToken);

            if (!opExists)
            {
                return new List<RoleDto>();
            }

            // This also drops global roles. So with role "Operator" and an operatorId, the global
            // "Operator" row is filtered out here, and only the append step below can bring an
            // OperatorAdmin role back.
            query = query.Where(r => r.OperatorId == op);
        }

        if (operatorScopedOnly)
        {
            // Removes global roles, leaving only rows tied to some operator.
            query = query.Where(r => r.OperatorId != null);
        }

        query = query.Where(r =>
            !r.OperatorId.HasValue || activeOperators.Contains(r.OperatorId.Value));

        var roles = await query.ToListAsync(cancellationToken);

        // The lookup ignores the role and operatorScopedOnly filters. For example, role "Support"
        // with operator X returns X's Support roles plus the OperatorAdmin role, unless that role
        // is already in the list.
        if (operatorId.HasValue)
        {
            // Name "Operator" maps to 0 and every other name to 1, so a role named exactly
            // "Operator" is chosen ahead of other OperatorAdmin roles.
            var operatorAdminRole = await _roleManager.Roles
                .AsNoTracking()
                .Where(r => r.AccountType == RoleAccountType.OperatorAdmin)
                .OrderBy(r => r.Name == "Operator" ? 0 : 1)
                .FirstOrDefaultAsync(cancellationToken);

            if (operatorAdminRole != null &&
                roles.All(r => r.Id != operatorAdminRole.Id))
            {
                roles.Add(operatorAdminRole);
            }
        }

        // Distinct operator ids let names and default role ids be fetched in one query instead of
        // one per role.
        var operatorIds = roles
            .Where(r => r.OperatorId.HasValue)
            .Select(r => r.OperatorId!.Value)
            .Distinct()
            .ToList();

        // With no scoped roles, an empty dictionary is used and no database query runs.
        Dictionary<Guid, (string Name, string? DefaultRoleId)> operatorInfoById = operatorIds.Count == 0
            ? []
            : await _db.Organizations
                .AsNoTracking()
                .Where(o => operatorIds.Contains(o.Id))
                .ToDictionaryAsync(
                    o => o.Id,
                    o => (o.Name, o.DefaultRoleId),
                    cancellationToken);

        // Sorting on a bool descending puts true first, so OperatorAdmin roles lead. LINQ's
        // OrderBy is stable, so the rest keep their query order.
        return roles
            .OrderByDescending(r => r.AccountType == RoleAccountType.OperatorAdmin)
            .Select(r =>
            {
                // Global roles, and scoped roles whose organization row wasn't found, map with no
                // operator name and IsDefault false.
                if (!r.OperatorId.HasValue ||
                    !operatorInfoById.TryGetValue(r.OperatorId.Value, out var operatorInfo))
                {
                    return MapToRoleDto(r);
                }

                // The role is default only when the organization's DefaultRoleId equals its id
                // under ordinal comparison. A null DefaultRoleId gives false.
                return MapToRoleDto(
                    r,
                    operatorInfo.Name,
                    string.Equals(operatorInfo.DefaultRoleId, r.Id, StringComparison.Ordinal));
            })
            .ToList();
    }

    /// <summary>
    /// A scoped role gets the label from OperatorRoleNames.GetUserFacingLabel as both Name and
    /// DisplayName, and its stored name as IdentityName. A global role keeps its stored name as
    /// Name and its own DisplayName, with IdentityName null. A null stored name becomes an empty
    /// string.
    /// </summary>
    private static RoleDto MapToRoleDto(
        ApplicationRole r,
        string? operatorName = null,
        bool isDefault = false)
    {
        string identityName = r.Name ?? string.Empty;
        string userFacingName = OperatorRoleNames.GetUserFacingLabel(
            r.OperatorId,
            r.Name,
            r.DisplayName);

        return new RoleDto
        {
            Id = r.Id,
            Name = r.OperatorId.HasValue ? userFacingName : identityName,
            IdentityName = r.OperatorId.HasValue ? identityName : null,
            DisplayName = r.OperatorId.HasValue ? userFacingName : r.DisplayName,
            OperatorId = r.OperatorId,
            OperatorName = operatorName,
            IsDefault = isDefault,
            AccountType = r.AccountType,
            Description = r.Description,

            // Permissions MUST remain null here.
            Permissions = null
        };
    }

    /// <summary>
    /// Counts every role, global and scoped, without applying any caller scoping.
    /// </summary>
    public async Task<int> GetCountAsync(CancellationToken cancellationToken) => await _roleManager.Roles.CountAsync(cancellationToken);

    /// <summary>
    /// True only when a role with that name is found and its id differs from excludeId. Passing a
    /// role's own id lets it keep its current name during an update.
    /// </summary>
    public async Task<bool> ExistsAsync(string roleName, string? excludeId) => await _roleManager.FindByNameAsync(roleName)
        is { } role
                                                                              && role.Id != excludeId;

    /// <summary>
    /// Reads untracked from the role set, then applies the view guard, so global roles are visible
    /// to any caller.
    /// </summary>
    public async Task<RoleDto> GetByIdAsync(string id)
    {
        var role = await _db.Set<ApplicationRole>()
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == id)
            ?? throw new NotFoundException(_localizer["Role Not Found"]);

        EnsureNonAdminMayViewOperatorScopedRole(role);

        // A scoped role also needs its organization row, active or not, or it is reported as not
        // found with the same message as a missing role.
        if (role.OperatorId.HasValue)
        {
            var operatorInfo = await _db.Organizations
                .AsNoTracking()
                .Where(o => o.Id == role.OperatorId.Value)
                .Select(o => new { o.Name, o.DefaultRoleId })
                .SingleOrDefaultAsync()
                ?? throw new NotFoundException(_localizer["Role Not Found"]);

            return MapToRoleDto(
                role,
                operatorInfo.Name,
                string.Equals(operatorInfo.DefaultRoleId, role.Id, StringComparison.Ordinal));
        }

        return MapToRoleDto(role);
    }

    /// <summary>
    /// Reuses GetByIdAsync for the access check and mapping, then fills Permissions with the
    /// non-null values of claims typed "permission". Claims of other types are left out.
    /// </summary>
    public async Task<RoleDto> GetByIdWithPermissionsAsync(string roleId, CancellationToken cancellationToken)
    {
        var role = await GetByIdAsync(roleId);

        role.Permissions = await _db.RoleClaims
            .Where(c => c.RoleId == roleId && c.ClaimType == "permission" && c.ClaimValue != null)
            .Select(c => c.ClaimValue!)
            .ToListAsync(cancellationToken);

        return role;
    }

    /// <summary>
    /// An empty or null Id selects the create path; anything else updates. Create always yields an
    /// operator-scoped OperatorUser role, so global roles can't be created here.
    /// </summary>
    public async Task<string> CreateOrUpdateAsync(CreateOrUpdateRoleRequest request)
    {
        if (string.IsNullOrEmpty(request.Id))
        {
            // Names that WingsManRoles.IsDefault accepts are refused, whichever operator is given.
            if (WingsManRoles.IsDefault(request.Name))
            {
                throw new ConflictException(_localizer["System roles cannot be created manually."]);
            }

            if (!request.OperatorId.HasValue)
            {
                // Sent back as HTTP 400 through CustomException.
                throw new CustomException(
                    _localizer["OperatorId is required for custom operator roles."],
                    null,
                    HttpStatusCode.BadRequest);
            }

            EnsureNonAdminMayCreateOperatorScopedRole(request.OperatorId.Value);

            // The stored Name is the internal name built from operator and requested name, while
            // the trimmed request name becomes DisplayName. Uniqueness is checked on the internal
            // name.
            string internalName = OperatorRoleNames.BuildInternalName(
                request.OperatorId.Value,
                request.Name);

            if (await ExistsAsync(internalName, null))
            {
                throw new ConflictException(_localizer["Similar Role already exists."]);
            }

            // A null AccountType defaults to OperatorUser. Any other value is rejected just below,
            // before RoleManager stores anything.
            var newRole = new ApplicationRole(internalName, request.Description)
            {
                DisplayName = request.Name.Trim(),
                OperatorId = request.OperatorId.Value,
                AccountType = request.AccountType ?? RoleAccountType.OperatorUser
            };

            if (newRole.AccountType != RoleAccountType.OperatorUser)
            {
                throw new ConflictException(
                    _localizer["Custom operator roles must use OperatorUser account type."]);
            }

            var createResult = await _roleManager.CreateAsync(newRole);

            if (!createResult.Succeeded)
            {
                throw new InternalServerException(
                    _localizer["Register role failed"],
                    createResult.GetErrors(_localizer));
            }

            // The event carries the name as sent in the request, untrimmed, not the internal name.
            await _events.PublishAsync(new ApplicationRoleCreatedEvent(newRole.Id, request.Name));

            return string.Format(_localizer["Role {0} Created."], request.Name);
        }

        // Loaded tracked through RoleManager, so the field changes below are persisted by
        // UpdateAsync.
        var role = await _roleManager.FindByIdAsync(request.Id);

        if (role is null)
        {
            throw new NotFoundException(_localizer["Role Not Found"]);
        }

        // Non-admins can't update global roles or roles of another operator.
        EnsureNonAdminMayManageRole(role);

        string? roleName = role.Name;

        // Roles that WingsManRoles.IsDefault accepts stay read-only, even for admins.
        if (roleName is not null && WingsManRoles.IsDefault(roleName))
        {
            throw new ConflictException(
                string.Format(_localizer["Not allowed to modify {0} Role."], roleName));
        }

        // The internal name is rebuilt from the trimmed new name. It is renamed and
        // conflict-checked, with the role's own id excluded, only when the internal name actually
        // changes.
        if (role.OperatorId.HasValue)
        {
            string newDisplayName = request.Name.Trim();
            string newInternalName = OperatorRoleNames.BuildInternalName(
                role.OperatorId.Value,
                newDisplayName);

            if (!string.Equals(newInternalName, role.Name, StringComparison.Ordinal))
            {
                if (await ExistsAsync(newInternalName, role.Id))
                {
                    throw new ConflictException(_localizer["Similar Role already exists."]);
                }

                role.Name = newInternalName;
                role.NormalizedName = newInternalName.ToUpperInvariant();
            }

            role.DisplayName = newDisplayName;
            role.Description = request.Description;

            // This runs after the new names are set on the entity but before UpdateAsync, so a
            // rejected request stores nothing through RoleManager.
            if (request.AccountType.HasValue &&
                request.AccountType.Value != RoleAccountType.OperatorUser)
            {
                throw new ConflictException(
                    _localizer["Custom operator roles must use OperatorUser account type."]);
            }

            role.AccountType = RoleAccountType.OperatorUser;
        }
        else
        {
            // Global roles take the requested name as is, without trimming. The name then fixes
            // the type: "Admin" forces WingsManAdmin and "Operator" forces OperatorAdmin, whatever
            // the request says. Any other name uses the requested type or keeps the current one.
            role.Name = request.Name;
            role.NormalizedName = request.Name.ToUpperInvariant();
            role.Description = request.Description;
            role.AccountType = role.Name switch
            {
                "Admin" => RoleAccountType.WingsManAdmin,
                "Operator" => RoleAccountType.OperatorAdmin,
                _ => request.AccountType ?? role.AccountType
            };
        }

        var result = await _roleManager.UpdateAsync(role);

        if (!result.Succeeded)
        {
            throw new InternalServerException(
                _localizer["Update role failed"],
                result.GetErrors(_localizer));
        }

       // The flag is false here, while UpdatePermissionsAsync passes true for the same event type.
       await _events.PublishAsync(new ApplicationRoleUpdatedEvent(
       role.Id,
       role.DisplayName ?? role.Name ?? string.Empty,
       false));
        return string.Format(_localizer["Role {0} Updated."], role.DisplayName ?? role.Name ?? string.Empty);
    }

    /// <summary>
    /// Applies a diff between the role's current claims and the requested list. For example,
    /// current {A, B} and request {B, C} removes A and adds C. The caller's Permissions list is
    /// changed in place when Root entries are stripped.
    /// </summary>
    public async Task<string> UpdatePermissionsAsync(UpdateRolePermissionsRequest request, CancellationToken cancellationToken)
    {
        var role = await _roleManager.FindByIdAsync(request.RoleId);

        if (role is null)
        {
            throw new NotFoundException(_localizer["Role Not Found"]);
        }

        EnsureNonAdminMayManageRole(role);

        var roleName = role.Name ?? string.Empty;

        // Blocked by exact stored name, so only a role named "Admin" is protected here.
        if (roleName == "Admin")
        {
            throw new ConflictException(_localizer["Not allowed to modify Permissions for this Role."]);
        }

        // Outside the "pelrilia" tenant, "Permissions.Root." entries are removed from the request
        // before diffing. Any such claim the role already holds is then removed as well.
        if (_currentTenant.Id != "pelrilia")
        {
            request.Permissions.RemoveAll(u => u.StartsWith("Permissions.Root."));
        }

        // This snapshot is taken once and used by both loops, so additions are judged against the
        // claims held before any removal.
        var currentClaims = await _roleManager.GetClaimsAsync(role);

        // Remove the permissions
        foreach (var claim in currentClaims.Where(c => !request.Permissions.Any(p => p == c.Value)))
        {
            var removeResult = await _roleManager.RemoveClaimAsync(role, claim);
            if (!removeResult.Succeeded)
            {
                throw new InternalServerException(_localizer["Update permissions failed."], removeResult.GetErrors(_localizer));
            }
        }

        // Add the permissions
        foreach (string permission in request.Permissions.Where(c => !currentClaims.Any(p => p.Value == c)))
        {
            // Empty permission strings are skipped. New claims are written directly to RoleClaims
            // with type "permission" and the current user as creator.
            if (!string.IsNullOrEmpty(permission))
            {
                _db.RoleClaims.Add(new ApplicationRoleClaim
                {
                    RoleId = role.Id,
                    ClaimType = "permission",
                    ClaimValue = permission,
                    CreatedBy = _currentUser.GetUserId().ToString()
                });

                // Saved inside the loop, so each added permission costs a separate round trip and
                // earlier additions persist if a later save fails.
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

       await _events.PublishAsync(new ApplicationRoleUpdatedEvent(
       role.Id,
       roleName,
       true));

        return _localizer["Permissions Updated."];
    }

    /// <summary>
    /// Deletion is refused for missing roles, foreign or global roles of non-admins, roles that
    /// WingsManRoles.IsDefault accepts, roles with users, and an operator's current default role.
    /// </summary>
    public async Task<string> DeleteAsync(string id)
    {
        var role = await _roleManager.FindByIdAsync(id);

        if (role is null)
        {
            throw new NotFoundException(_localizer["Role Not Found"]);
        }

        EnsureNonAdminMayManageRole(role);

        var roleName = role.Name;

        if (roleName is not null && WingsManRoles.IsDefault(roleName))
        {
            throw new ConflictException(string.Format(_localizer["Not allowed to delete {0} Role."], roleName));
        }

        // Users are looked up by role name, so this check is skipped when the stored name is
        // blank.
        if (!string.IsNullOrWhiteSpace(roleName) && (await _userManager.GetUsersInRoleAsync(roleName)).Count > 0)
        {
            throw new ConflictException(string.Format(_localizer["Not allowed to delete {0} Role as it is being used."], roleName));
        }

        if (role.OperatorId.HasValue)
        {
            var owningOperator = await _db.Organizations
                .FirstOrDefaultAsync(o => o.Id == role.OperatorId.Value);

            if (owningOperator is not null &&
                string.Equals(owningOperator.DefaultRoleId, role.Id, StringComparison.Ordinal))
            {
                throw new ConflictException(
                    _localizer["Not allowed to delete the current default role. Set another default role first."]);
            }
        }

        // ExecuteDeleteAsync runs immediately inside this transaction. If the role delete fails,
        // the throw skips CommitAsync and disposing the uncommitted transaction rolls the access
        // rows back.
        await using var transaction = await _db.Database.BeginTransactionAsync();
        // First delete document access records
        await _db.Set<RoleDocumentAccess>()
            .Where(x => x.RoleId == id)
            .ExecuteDeleteAsync();
        // Then delete the role
        var deleteResult = await _roleManager.DeleteAsync(role);

        if (!deleteResult.Succeeded)
        {
            throw new InternalServerException(
                _localizer["Delete role failed"],
                deleteResult.GetErrors(_localizer));
        }

        await transaction.CommitAsync();

        // Published only after the commit, so subscribers never hear of a delete that was rolled
        // back.
        await _events.PublishAsync(new ApplicationRoleDeletedEvent(role.Id, roleName ?? string.Empty));

        return string.Format(_localizer["Role {0} Deleted."], roleName ?? string.Empty);
    }

    /// <summary>
    /// The role must be operator-scoped and of type OperatorUser. These checks run before the
    /// manage guard. The organization row is then updated directly without being loaded.
    /// </summary>
    public async Task<string> SetDefaultAsync(string roleId, CancellationToken cancellationToken)
    {
        var role = await _roleManager.Roles
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == roleId, cancellationToken)
            ?? throw new NotFoundException(_localizer["Role Not Found"]);

        if (role.OperatorId is null)
        {
            throw new ConflictException(_localizer["Only operator-scoped roles can be marked as default."]);
        }

        if (role.AccountType != RoleAccountType.OperatorUser)
        {
            throw new ConflictException(_localizer["Only OperatorUser roles can be marked as default."]);
        }

        EnsureNonAdminMayManageRole(role);

        // Matches only an active organization. Zero updated rows, because the organization is
        // missing or inactive, is reported as operator not found.
        var updatedCount = await _db.Organizations
            .Where(o => o.Id == role.OperatorId.Value && o.IsActive)
            .ExecuteUpdateAsync(
                updates => updates.SetProperty(o => o.DefaultRoleId, role.Id),
                cancellationToken);

        if (updatedCount == 0)
        {
            throw new NotFoundException(_localizer["Operator not found."]);
        }

        return _localizer["Default role updated."];
    }

    /// <summary>
    /// Grants the role access to each listed document and returns how many new grants were saved.
    /// An empty list returns 0 before any lookup or guard. For example, [d1, d1, d2, d3] with d2
    /// missing and d3 already granted returns 1 and notifies for [d1].
    /// </summary>
    public async Task<int> AssignDocumentsAsync(
        string roleId,
        IReadOnlyList<Guid> documentIds,
        CancellationToken cancellationToken)
    {
        if (documentIds.Count == 0)
        {
            return 0;
        }

        var role = await _roleManager.FindByIdAsync(roleId);

        if (role is null)
        {
            throw new NotFoundException(_localizer["Role Not Found"]);
        }

        EnsureNonAdminMayManageRole(role);

        // System roles cannot be assigned documents
        if (role.Name is not null && WingsManRoles.IsDefault(role.Name))
        {
            throw new ConflictException(
                _localizer["Cannot assign documents to system roles."]);
        }
        // Additional validation: ensure role has OperatorId (required for document access)
        if (!role.OperatorId.HasValue)
        {
            throw new ConflictException(
                _localizer["Only operator-scoped roles support document access."]);
        }
        // The tenant comes from the current user's claims, not from the resolved tenant info, and
        // it scopes both document lookups and access rows.
        string tenantId = _currentUser.GetTenant();
        if (string.IsNullOrEmpty(tenantId))
        {
            throw new UnauthorizedException(_localizer["Tenant is required."]);
        }

        int added = 0;
        List<Guid> newlyAssignedDocumentIds = [];

        foreach (var docId in documentIds.Distinct())
        {
            // Integration is included because the operator check below reads it. Documents not
            // found in this tenant are skipped silently.
            var document = await _db.SyncedDocuments
                .Include(d => d.Integration)
                .FirstOrDefaultAsync(d => d.Id == docId && d.TenantId == tenantId, cancellationToken);

            if (document is null)
            {
                continue;
            }

            if (document.Integration.OperatorId != role.OperatorId.Value)
            {
                // Throwing here discards every grant queued earlier in the loop, because nothing
                // is saved until after the loop.
                throw new ConflictException(
                    _localizer["A document belongs to a different operator than this role."]);
            }

            bool exists = await _db.Set<RoleDocumentAccess>()
                .AnyAsync(
                    x =>
                        x.RoleId == roleId &&
                        x.DocumentId == docId &&
                        x.TenantId == tenantId,
                    cancellationToken);

            if (exists)
            {
                continue;
            }

            // The same user id is written as creator and last modifier of the new grant.
            var entry = new RoleDocumentAccess(roleId, docId)
            {
                TenantId = tenantId,
                CreatedBy = _currentUser.GetUserId(),
                LastModifiedBy = _currentUser.GetUserId()
            };

            await _db.Set<RoleDocumentAccess>().AddAsync(entry, cancellationToken);

            added++;
            newlyAssignedDocumentIds.Add(docId);
        }

        if (added > 0)
        {
            // All new grants are saved in one SaveChangesAsync call.
            await _db.SaveChangesAsync(cancellationToken);
        }

        // The notification uses the stored internal role name and only the ids added in this call,
        // not those that already had access.
        if (newlyAssignedDocumentIds.Count > 0 && role.Name is not null)
        {
            if (role.OperatorId.HasValue)
            {
                await _documentSyncNotificationService
                    .NotifyDocumentsAssignedToRoleAsync(
                        role.Name,
                        tenantId,
                        role.OperatorId.Value,
                        newlyAssignedDocumentIds,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        return added;
    }

    /// <summary>
    /// Deletes, in one statement, the grants matching role, tenant and any of the distinct ids, and
    /// returns the rows removed. Ids with no grant simply don't count. No notification is sent, and
    /// no system-role or operator-scope check is made beyond the manage guard.
    /// </summary>
    public async Task<int> RemoveDocumentsAsync(
        string roleId,
        IReadOnlyList<Guid> documentIds,
        CancellationToken cancellationToken)
    {
        if (documentIds.Count == 0)
        {
            return 0;
        }

        var role = await _roleManager.FindByIdAsync(roleId)
            ?? throw new NotFoundException(_localizer["Role Not Found"]);

        EnsureNonAdminMayManageRole(role);

        string tenantId = _currentUser.GetTenant();

        if (string.IsNullOrEmpty(tenantId))
        {
            throw new UnauthorizedException(_localizer["Tenant is required."]);
        }

        var ids = documentIds.Distinct().ToList();

        return await _db.Set<RoleDocumentAccess>()
            .Where(x =>
                x.RoleId == roleId &&
                x.TenantId == tenantId &&
                ids.Contains(x.DocumentId))
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Even though it only reads, this uses the manage guard, so non-admins can't list the
    /// documents of global roles. Results are limited to the current user's tenant.
    /// </summary>
    public async Task<List<Guid>> GetRoleDocumentIdsAsync(
        string roleId,
        CancellationToken cancellationToken)
    {
        var role = await _roleManager.FindByIdAsync(roleId)
            ?? throw new NotFoundException(_localizer["Role Not Found"]);

        EnsureNonAdminMayManageRole(role);

        string tenantId = _currentUser.GetTenant();

        if (string.IsNullOrEmpty(tenantId))
        {
            throw new UnauthorizedException(_localizer["Tenant is required."]);
        }

        return await _db.Set<RoleDocumentAccess>()
            .AsNoTracking()
            .Where(x => x.RoleId == roleId && x.TenantId == tenantId)
            .Select(x => x.DocumentId)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Lets admins see any role and everyone see global roles. Other callers may see a scoped role
    /// only when their parsed operator claim equals its OperatorId.
    /// </summary>
    private void EnsureNonAdminMayViewOperatorScopedRole(ApplicationRole role)
    {
        if (_currentUser.IsInRole("Admin") || !role.OperatorId.HasValue)
        {
            return;
        }

        string? oidStr = _currentUser.GetOperatorId();

        if (string.IsNullOrWhiteSpace(oidStr) || !Guid.TryParse(oidStr, out var myOperatorId))
        {
            throw new UnauthorizedException(_localizer["Operator ID not found."]);
        }

        if (role.OperatorId.Value != myOperatorId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }
    }

    /// <summary>
    /// Admins may create a role for any operator. Others need a parseable operator claim equal to
    /// the target operatorId.
    /// </summary>
    private void EnsureNonAdminMayCreateOperatorScopedRole(Guid operatorId)
    {
        if (_currentUser.IsInRole("Admin"))
        {
            return;
        }

        string? oidStr = _currentUser.GetOperatorId();

        if (string.IsNullOrWhiteSpace(oidStr) || !Guid.TryParse(oidStr, out var myOperatorId))
        {
            throw new UnauthorizedException(_localizer["Operator ID not found."]);
        }

        if (operatorId != myOperatorId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }
    }

    /// <summary>
    /// Unlike the view guard, this refuses global roles to non-admins outright. A scoped role
    /// additionally needs the caller's parsed operator claim to equal its OperatorId.
    /// </summary>
    private void EnsureNonAdminMayManageRole(ApplicationRole role)
    {
        if (_currentUser.IsInRole("Admin"))
        {
            return;
        }

        if (!role.OperatorId.HasValue)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }

        string? oidStr = _currentUser.GetOperatorId();

        if (string.IsNullOrWhiteSpace(oidStr) || !Guid.TryParse(oidStr, out var myOperatorId))
        {
            throw new UnauthorizedException(_localizer["Operator ID not found."]);
        }

        if (role.OperatorId.Value != myOperatorId)
        {
            throw new UnauthorizedException(_localizer["Access denied."]);
        }
    }
}
