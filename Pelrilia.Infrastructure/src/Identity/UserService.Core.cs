/*
 * Manages the users visible through the database context: filtered lists, counts, role views,
 * e-mail uniqueness by lane, creation, updates and status changes, and dropping cached
 * permissions. The list methods compose IQueryable filters (UsersInRole, Filter) and finish in
 * ToDtosAsync, so filtering and sorting run in the database. Uniqueness compares normalized
 * addresses: a stored NormalizedEmail is either the plain address or one composed with a lane, and
 * LaneOf maps a role to its lane. Creation, updates and status changes publish user events. The
 * Account part of this partial class reuses FindAsync, ThrowIfFailed, SendMail and the fields
 * declared here.
 */
using System.Net;
using Finbuckle.MultiTenant.Abstractions;
using Mapster;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Caching;
using Pelrilia.Application.Common.Events;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Mailing;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Enums;
using Pelrilia.Domain.Identity;
using Pelrilia.Infrastructure.Persistence.Context;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Identity;

/// <summary>
/// Users of the current tenant: lists and counts, create and update, status and the permission
/// cache. E-mail and password flows are in UserService.Account.cs.
/// </summary>
internal partial class UserService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly IStringLocalizer<UserService> _localizer;
    private readonly ITenantInfo _currentTenant;
    private readonly IEventPublisher _events;
    /// <summary>
    /// Users, roles and user-role links are read from this context directly rather than through
    /// UserManager.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly ILookupNormalizer _normalizer;
    private readonly ICacheService _cache;
    private readonly ICacheKeyService _cacheKeys;
    /// <summary>
    /// SendMail hands each mail to this queue as a background job.
    /// </summary>
    private readonly IJobService _jobService;
    private readonly IMailService _mailService;
    private readonly IEmailTemplateService _templateService;
    /// <summary>
    /// Used to hash a generated password without going through UserManager.
    /// </summary>
    private readonly IPasswordHasher _passwordHasher;

    public UserService(
        UserManager<ApplicationUser> userManager,
        RoleManager<ApplicationRole> roleManager,
        IStringLocalizer<UserService> localizer,
        ITenantInfo currentTenant,
        IEventPublisher events,
        ApplicationDbContext db,
        ILookupNormalizer normalizer,
        ICacheService cache,
        ICacheKeyService cacheKeys,
        IJobService jobService,
        IMailService mailService,
        IEmailTemplateService templateService,
        IPasswordHasher passwordHasher)
    {
        _userManager = userManager;
        _roleManager = roleManager;
        _localizer = localizer;
        _currentTenant = currentTenant;
        _events = events;
        _db = db;
        _normalizer = normalizer;
        _cache = cache;
        _cacheKeys = cacheKeys;
        _jobService = jobService;
        _mailService = mailService;
        _templateService = templateService;
        _passwordHasher = passwordHasher;
    }

    /// <summary>
    /// A blank role lists every user, otherwise only members of that role. Both paths end in
    /// ToDtosAsync, sorted by user name.
    /// </summary>
    public Task<List<UserDetailsDto>> GetListAsync(string? role, CancellationToken cancellationToken) =>
        ToDtosAsync(string.IsNullOrWhiteSpace(role) ? _db.Users : UsersInRole(role), cancellationToken);

    /// <summary>
    /// A null isActive and a blank search add no extra filter.
    /// </summary>
    public Task<List<UserDetailsDto>> GetListAsync(string role, bool? isActive, string? search, CancellationToken cancellationToken) =>
        ToDtosAsync(Filter(UsersInRole(role), isActive, search), cancellationToken);

    /// <summary>
    /// Only users linked to an operator are included, and a null operatorId returns the users of
    /// every operator.
    /// </summary>
    public Task<List<UserDetailsDto>> GetUsersWithOperatorAsync(string? operatorId, bool? isActive, string? search, CancellationToken cancellationToken) =>
        ToDtosAsync(Filter(_db.Users.Where(u => u.OperatorId != null && (operatorId == null || u.OperatorId == operatorId)), isActive, search), cancellationToken);

    public Task<List<UserDetailsDto>> GetUsersWithOperatorAsync(string operatorId, CancellationToken cancellationToken) =>
        GetUsersWithOperatorAsync(operatorId, null, null, cancellationToken);

    /// <summary>
    /// Counts every user visible through the context, whatever their role or status.
    /// </summary>
    public Task<int> GetCountAsync(CancellationToken cancellationToken) => _db.Users.CountAsync(cancellationToken);

    public Task<int> GetCountByRoleAsync(string role, CancellationToken cancellationToken) => UsersInRole(role).CountAsync(cancellationToken);

    public async Task<UserDetailsDto> GetAsync(string userId, CancellationToken cancellationToken) =>
        (await FindAsync(userId, cancellationToken)).Adapt<UserDetailsDto>();

    /// <summary>
    /// Every role of the tenant, each marked Enabled when the user holds it.
    /// </summary>
    public async Task<List<UserRoleDto>> GetRolesAsync(string userId, CancellationToken cancellationToken)
    {
        var userRoles = await _userManager.GetRolesAsync(await FindAsync(userId, cancellationToken));
        // Loads all roles. Enabled compares names exactly as GetRolesAsync returns them, and a
        // role with no name is never enabled.
        return (await _roleManager.Roles.ToListAsync(cancellationToken)).Select(r => new UserRoleDto
        {
            RoleId = r.Id,
            RoleName = r.Name,
            DisplayName = r.DisplayName,
            Description = r.Description,
            OperatorId = r.OperatorId,
            AccountType = r.AccountType,
            Enabled = r.Name is not null && userRoles.Contains(r.Name)
        }).ToList();
    }

    public async Task<(bool Exists, Guid? OperatorId)> GetIdentityRoleMetadataAsync(string roleId, CancellationToken cancellationToken)
    {
        // A missing role gives (false, null), and a role with no operator gives (true, null).
        var role = await _roleManager.Roles.FirstOrDefaultAsync(r => r.Id == roleId, cancellationToken);
        return (role is not null, role?.OperatorId);
    }

    public async Task<(int ActiveUsers, int InactiveUsers)> GetOperatorUserActiveInactiveCountsAsync(Guid operatorId, CancellationToken cancellationToken)
    {
        // OperatorId is stored as a string, so the Guid is formatted with Guid's default ToString
        // for the comparison.
        string id = operatorId.ToString();
        var users = _db.Users.Where(u => u.OperatorId == id);
        // Runs two count queries over the same filter, one per status.
        return (await users.CountAsync(u => u.IsActive, cancellationToken), await users.CountAsync(u => !u.IsActive, cancellationToken));
    }

    /// <summary>True when any user (in any lane) has this e-mail.</summary>
    public Task<bool> ExistsWithEmailAsync(string email, string? exceptId = null)
    {
        // Checks the plain address and both of its lane forms, so a match in any lane counts as
        // taken.
        string normalized = UserEmailIdentityHelper.NormalizeEmailBase(_normalizer, email);
        return EmailTakenAsync(
            [normalized, UserEmailIdentityHelper.ComposeNormalizedEmail(normalized, StoredUserEmailLane.Administrator), UserEmailIdentityHelper.ComposeNormalizedEmail(normalized, StoredUserEmailLane.Operator)],
            exceptId,
            CancellationToken.None);
    }

    /// <summary>True when the lane, or the plain address (lane 0) that every lane falls back to, has this e-mail.</summary>
    public Task<bool> ExistsWithEmailInLaneAsync(string email, byte lane, string? exceptId, CancellationToken cancellationToken)
    {
        string normalized = UserEmailIdentityHelper.NormalizeEmailBase(_normalizer, email);
        // Checks only the plain form and the given lane, so the same address may exist in the
        // other lane. For example, an address held only in the operator lane is reported free when
        // checking the admin lane.
        return EmailTakenAsync([normalized, UserEmailIdentityHelper.ComposeNormalizedEmail(normalized, lane)], exceptId, cancellationToken);
    }

    /// <summary>
    /// The role named (Operator when empty) decides the e-mail lane: Admin is the admin lane,
    /// any other role the operator lane. A confirmation e-mail goes to the new user.
    /// </summary>
    public async Task<string> CreateAsync(CreateUserRequest request, string origin)
    {
        // An unknown role throws before any check or write.
        var role = await FindRoleAsync(string.IsNullOrWhiteSpace(request.RoleName) ? WingsManRoles.Operator : request.RoleName);
        byte lane = LaneOf(role);
        // Uniqueness is checked only in the lane of the new user's role.
        if (await ExistsWithEmailInLaneAsync(request.Email, lane, null, CancellationToken.None))
        {
            throw new ConflictException(string.Format(_localizer["Email {0} is already registered."], request.Email));
        }

        var user = new ApplicationUser
        {
            Email = request.Email.Trim(),
            UserName = request.UserName.Trim(),
            FirstName = request.FirstName,
            LastName = request.LastName,
            PhoneNumber = request.PhoneNumber,
            OperatorId = request.OperatorId ?? role.OperatorId?.ToString(),
            IsMobileUser = request.IsMobileUser,
            IsActive = true,
            EmailUniquenessLane = lane
        };
        // The password goes through Identity's validators. On failure, no role, mail or event
        // follows.
        ThrowIfFailed(await _userManager.CreateAsync(user, request.Password), "Validation Errors Occurred.");
        await _userManager.AddToRoleAsync(user, role.Name!);
        // The confirmation mail is queued before the created event is published.
        await SendConfirmationEmailAsync(user, origin);
        await _events.PublishAsync(new ApplicationUserCreatedEvent(user.Id));
        return string.Format(_localizer["User {0} Registered. Please check {1} to verify your account!"], user.UserName, user.Email);
    }

    /// <summary>
    /// Fields left null keep their value. A role name given replaces the user's roles and moves
    /// the user to that role's e-mail lane.
    /// </summary>
    public async Task<string> UpdateAsync(UpdateUserRequest request, string userId)
    {
        var user = await FindAsync(userId, CancellationToken.None);
        // Because null means keep, none of these fields can be cleared to null through this
        // request.
        user.FirstName = request.FirstName ?? user.FirstName;
        user.LastName = request.LastName ?? user.LastName;
        user.OperatorId = request.OperatorId ?? user.OperatorId;
        user.IsMobileUser = request.IsMobileUser ?? user.IsMobileUser;
        // Only a changed number is written. Identity's SetPhoneNumberAsync also marks the number
        // unconfirmed.
        if (request.PhoneNumber is not null && request.PhoneNumber != user.PhoneNumber)
        {
            ThrowIfFailed(await _userManager.SetPhoneNumberAsync(user, request.PhoneNumber), "Update profile failed");
        }

        bool rolesUpdated = false;
        if (!string.IsNullOrWhiteSpace(request.RoleName))
        {
            var role = await FindRoleAsync(request.RoleName);
            var current = await _userManager.GetRolesAsync(user);
            // A user who already holds the requested role keeps all roles and the lane unchanged.
            // For example, a user holding Admin and Operator who asks for Operator sees no change.
            if (!current.Contains(role.Name!))
            {
                // Every current role is removed, so after a change the user holds exactly one
                // role.
                await _userManager.RemoveFromRolesAsync(user, current);
                await _userManager.AddToRoleAsync(user, role.Name!);
                user.EmailUniquenessLane = LaneOf(role);
                rolesUpdated = true;
            }
        }

        // Saves the name, operator, mobile flag and lane fields, while role changes were already
        // written by the calls above.
        ThrowIfFailed(await _userManager.UpdateAsync(user), "Update profile failed");
        // rolesUpdated tells subscribers whether the roles changed.
        await _events.PublishAsync(new ApplicationUserUpdatedEvent(user.Id, rolesUpdated));
        return string.Format(_localizer["User {0} Updated."], user.UserName);
    }

    /// <summary>An inactive user can no longer log in (TokenService checks IsActive).</summary>
    public async Task ToggleStatusAsync(ToggleUserStatusRequest request, CancellationToken cancellationToken)
    {
        var user = await FindAsync(request.UserId!, cancellationToken);
        // The status is set directly from the request, so sending the current value leaves it as
        // is and still publishes an event.
        user.IsActive = request.ActivateUser;
        ThrowIfFailed(await _userManager.UpdateAsync(user), "Update profile failed");
        await _events.PublishAsync(new ApplicationUserUpdatedEvent(user.Id));
    }

    /// <summary>Drops the user's cached permissions (PermissionAuthorizationHandler reads them again).</summary>
    public Task InvalidatePermissionCacheAsync(string userId, CancellationToken cancellationToken) =>
        _cache.RemoveAsync(_cacheKeys.GetCacheKey("permissions", userId), cancellationToken);

    /// <summary>
    /// Reads through the context, and a missing id throws NotFoundException instead of returning
    /// null.
    /// </summary>
    private async Task<ApplicationUser> FindAsync(string userId, CancellationToken cancellationToken) =>
        await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
        ?? throw new NotFoundException(_localizer["User Not Found."]);

    /// <summary>
    /// The name is trimmed before RoleManager looks it up.
    /// </summary>
    private async Task<ApplicationRole> FindRoleAsync(string roleName) =>
        await _roleManager.FindByNameAsync(roleName.Trim()) ?? throw new NotFoundException(_localizer["Role Not Found"]);

    /// <summary>
    /// Compares with the Admin name exactly and case-sensitively. Every other role, including
    /// Operator, maps to the operator lane.
    /// </summary>
    private static byte LaneOf(ApplicationRole role) =>
        role.Name == WingsManRoles.Admin ? StoredUserEmailLane.Administrator : StoredUserEmailLane.Operator;

    /// <summary>
    /// Becomes a single Any query with an IN list over NormalizedEmail. exceptId skips one user,
    /// such as the one being edited, and null skips no user.
    /// </summary>
    private Task<bool> EmailTakenAsync(string[] normalizedEmails, string? exceptId, CancellationToken cancellationToken) =>
        _db.Users.AnyAsync(u => normalizedEmails.Contains(u.NormalizedEmail!) && u.Id != exceptId, cancellationToken);

    private IQueryable<ApplicationUser> UsersInRole(string role)
    {
        // The role name is trimmed and normalized the way RoleManager looks names up, so " admin "
        // matches the Admin role.
        string normalized = _normalizer.NormalizeName(role.Trim());
        // Nested subqueries keep the role filter in SQL, so no roles or links are loaded into
        // memory.
        return _db.Users.Where(u => _db.UserRoles.Any(ur => ur.UserId == u.Id && _db.Roles.Any(r => r.Id == ur.RoleId && r.NormalizedName == normalized)));
    }

    private static IQueryable<ApplicationUser> Filter(IQueryable<ApplicationUser> users, bool? isActive, string? search)
    {
        // A null isActive keeps active and inactive users.
        if (isActive is { } active)
        {
            users = users.Where(u => u.IsActive == active);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search is trimmed and lower-cased, and each field is lower-cased in the query,
            // so "  ANA " matches a first name of Ana.
            string s = search.Trim().ToLower();
            users = users.Where(u => u.UserName!.ToLower().Contains(s) || u.Email!.ToLower().Contains(s)
                || u.FirstName!.ToLower().Contains(s) || u.LastName!.ToLower().Contains(s));
        }

        return users;
    }

    /// <summary>
    /// Sorting happens in the database before the users are mapped to DTOs.
    /// </summary>
    private static async Task<List<UserDetailsDto>> ToDtosAsync(IQueryable<ApplicationUser> users, CancellationToken cancellationToken) =>
        (await users.OrderBy(u => u.UserName).ToListAsync(cancellationToken)).Adapt<List<UserDetailsDto>>();

    private void ThrowIfFailed(IdentityResult result, string message)
    {
        if (!result.Succeeded)
        {
            // The summary message is localized, and the Identity errors are passed along as the
            // detail list.
            throw new CustomException(_localizer[message], result.GetErrors(_localizer), HttpStatusCode.BadRequest);
        }
    }

    private void SendMail(string to, string subject, string body)
    {
        var mailRequest = new MailRequest(new List<string> { to }, subject, body);
        // The job runs later, so the caller returns before delivery and a sending failure does not
        // surface here.
        _jobService.Enqueue(() => _mailService.SendAsync(mailRequest));
    }
}
