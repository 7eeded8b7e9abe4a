/*
 * Declares user management for the application layer: filtered lists (by role, operator, active
 * flag and search text), totals, single reads and role assignment. It also covers e-mail existence
 * checks, account creation, edits and status toggling, plus e-mail and phone confirmation and the
 * forgotten, reset and changed password flows. The last member clears a user's cached permissions.
 */
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Identity.Users;

public interface IUserService : ITransientService
{
    Task<List<UserDetailsDto>> GetListAsync(string? role, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the overload above, role is required here, and isActive and search are extra filters.
    /// </summary>
    Task<List<UserDetailsDto>> GetListAsync(string role, bool? isActive, string? search, CancellationToken cancellationToken);

    /// <summary>
    /// operatorId is a string here, as in UserDetailsDto, not a Guid.
    /// </summary>
    Task<List<UserDetailsDto>> GetUsersWithOperatorAsync(string? operatorId, bool? isActive, string? search, CancellationToken cancellationToken);

    Task<List<UserDetailsDto>> GetUsersWithOperatorAsync(string operatorId, CancellationToken cancellationToken);

    Task<int> GetCountAsync(CancellationToken cancellationToken);

    Task<int> GetCountByRoleAsync(string role, CancellationToken cancellationToken);

    Task<UserDetailsDto> GetAsync(string userId, CancellationToken cancellationToken);

    Task<List<UserRoleDto>> GetRolesAsync(string userId, CancellationToken cancellationToken);

    Task<string> AssignRolesAsync(string userId, UserRolesRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// A null OperatorId alone cannot tell a missing role from one with no operator, which is why
    /// Exists comes back with it.
    /// </summary>
    Task<(bool Exists, Guid? OperatorId)> GetIdentityRoleMetadataAsync(string roleId, CancellationToken cancellationToken);

    Task<(int ActiveUsers, int InactiveUsers)> GetOperatorUserActiveInactiveCountsAsync(Guid operatorId, CancellationToken cancellationToken);

    Task<bool> ExistsWithEmailAsync(string email, string? exceptId = null);

    /// <summary>
    /// Adds a lane, given as a byte, to the e-mail check that ExistsWithEmailAsync makes without
    /// one.
    /// </summary>
    Task<bool> ExistsWithEmailInLaneAsync(string email, byte lane, string? exceptId, CancellationToken cancellationToken);

    Task<string> CreateAsync(CreateUserRequest request, string origin);

    Task<string> UpdateAsync(UpdateUserRequest request, string userId);

    Task ToggleStatusAsync(ToggleUserStatusRequest request, CancellationToken cancellationToken);

    Task<ConfirmEmailResponseDto> ConfirmEmailAsync(string userId, string code, string tenant, CancellationToken cancellationToken);

    Task<string> ResendVerificationEmailAsync(ResendVerificationEmailRequest request, string origin, CancellationToken cancellationToken);

    Task<string> ConfirmPhoneNumberAsync(string userId, string code);

    Task<ForgotPasswordResponseDto> ForgotPasswordAsync(ForgotPasswordRequest request, string origin);

    Task<ResetPasswordResponseDto> ResetPasswordAsync(string userId, ResetPasswordRequest request);

    Task ChangePasswordAsync(ChangePasswordRequest request, string userId);

    Task<string> SendRandomPasswordEmailAsync(string userId, string origin, CancellationToken cancellationToken);

    Task InvalidatePermissionCacheAsync(string userId, CancellationToken cancellationToken);
}
