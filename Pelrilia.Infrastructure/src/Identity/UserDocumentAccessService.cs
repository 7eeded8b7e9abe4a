/*
 * Works out which documents the current user may see. Membership in the Admin role grants
 * unrestricted access; otherwise the user's role names are mapped to role ids, and those to the
 * document ids linked through RoleDocumentAccess rows. GetAllowedDocumentIdsAsync calls
 * HasUnrestrictedDocumentAccessAsync first, and both look up the user through UserManager by the
 * current user's id.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Infrastructure.Persistence.Context;

namespace Pelrilia.Infrastructure.Identity;

/// <summary>
/// Resolves document access using ASP.NET Identity application roles and
/// tenant-scoped <see cref="RoleDocumentAccess"/> rows.
/// </summary>
internal class UserDocumentAccessService : IUserDocumentAccessService, IScopedService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ApplicationDbContext _db;
    private readonly ICurrentUser _currentUser;

    public UserDocumentAccessService(
        UserManager<ApplicationUser> userManager,
        ApplicationDbContext db,
        ICurrentUser currentUser)
    {
        _userManager = userManager;
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Returns false when the current user id matches no stored user; otherwise it returns true
    /// only for membership in the role named "Admin".
    /// </summary>
    public async Task<bool> HasUnrestrictedDocumentAccessAsync(CancellationToken cancellationToken = default)
    {
        var user = await _userManager.FindByIdAsync(_currentUser.GetUserId().ToString()).ConfigureAwait(false);
        if (user is null)
        {
            return false;
        }

        return await _userManager.IsInRoleAsync(user, "Admin").ConfigureAwait(false);
    }

    public async Task<HashSet<Guid>?> GetAllowedDocumentIdsAsync(CancellationToken cancellationToken = default)
    {
        if (await HasUnrestrictedDocumentAccessAsync(cancellationToken).ConfigureAwait(false))
        {
            // Null means no restriction, and callers must tell it apart from an empty set, which
            // means no documents.
            return null;
        }

        var user = await _userManager.FindByIdAsync(_currentUser.GetUserId().ToString()).ConfigureAwait(false);
        if (user is null)
        {
            return [];
        }

        var roleNames = await _userManager.GetRolesAsync(user).ConfigureAwait(false);
        if (roleNames.Count == 0)
        {
            return [];
        }

        // When the current user has no tenant, an empty set is returned before any database query
        // runs.
        if (string.IsNullOrEmpty(_currentUser.GetTenant()))
        {
            return [];
        }

        var roleIds = await _db.Roles
            .AsNoTracking()
            .Where(r => roleNames.Contains(r.Name!))
            .Select(r => r.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (roleIds.Count == 0)
        {
            return [];
        }

        // Distinct collapses a document granted by several of the user's roles: two roles both
        // linked to one document give a single id.
        var documentIds = await _db.Set<RoleDocumentAccess>()
            .AsNoTracking()
            .Where(x => roleIds.Contains(x.RoleId))
            .Select(x => x.DocumentId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return documentIds.ToHashSet();
    }
}
