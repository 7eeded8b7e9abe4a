/*
 * Read and write models for users: details and per-role rows for reads, requests for creation,
 * edits, role assignment, status changes, verification e-mail resend and the password flows, and
 * three small responses carrying a message and an optional role name. RoleAccountType comes from
 * Pelrilia.Shared.Authorization. Operator ids are held as strings here, unlike the Guid in
 * UserRoleDto.
 */
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Application.Identity.Users;

public class UserDetailsDto
{
    public Guid Id { get; set; }
    public string? UserName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// IsActive starts true, so an object built without setting it counts as active; EmailConfirmed
    /// starts false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool EmailConfirmed { get; set; }
    public bool IsMobileUser { get; set; }
    public string? ImageUrl { get; set; }
    public string? OperatorId { get; set; }
}

public class UserRoleDto
{
    public string? RoleId { get; set; }
    public string? RoleName { get; set; }
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public Guid? OperatorId { get; set; }
    public RoleAccountType AccountType { get; set; }
    /// <summary>
    /// UserRolesRequest carries a list of these rows, so Enabled travels back with each role when
    /// roles are assigned.
    /// </summary>
    public bool Enabled { get; set; }
}

public class UserRolesRequest
{
    public List<UserRoleDto> UserRoles { get; set; } = new();
    public string? OperatorId { get; set; }
}

public class CreateUserRequest
{
    public string FirstName { get; set; } = default!;
    public string LastName { get; set; } = default!;
    public string Email { get; set; } = default!;
    public string UserName { get; set; } = default!;
    public string Password { get; set; } = default!;
    public string? PhoneNumber { get; set; }

    /// <summary>Admin (admin lane), Operator or a custom role by its stored name, RoleDto.IdentityName (operator lane); empty means Operator.</summary>
    public string? RoleName { get; set; }
    public string? OperatorId { get; set; }
    public bool IsMobileUser { get; set; }
}

public class UpdateUserRequest
{
    /// <summary>
    /// Id is the only required member; every other field, IsMobileUser included, is nullable and
    /// may be left out.
    /// </summary>
    public string Id { get; set; } = default!;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? RoleName { get; set; }
    public string? OperatorId { get; set; }
    public bool? IsMobileUser { get; set; }
}

public class ToggleUserStatusRequest
{
    public bool ActivateUser { get; set; }
    public string? UserId { get; set; }
}

public class ResendVerificationEmailRequest
{
    public string Email { get; set; } = default!;
}

public class ForgotPasswordRequest
{
    public string Email { get; set; } = default!;

    /// <summary>admin or operator: the e-mail lane the reset is for.</summary>
    public string? AccountType { get; set; }
}

public class ResetPasswordRequest
{
    public string Password { get; set; } = default!;
    /// <summary>
    /// Token travels in the body, while ResetPasswordAsync takes the user id as a separate
    /// argument.
    /// </summary>
    public string Token { get; set; } = default!;
}

public class ChangePasswordRequest
{
    public string Password { get; set; } = default!;
    public string NewPassword { get; set; } = default!;
}

/// <summary>
/// Message is never null because it defaults to empty, while RoleName may be null;
/// ForgotPasswordResponseDto and ResetPasswordResponseDto share this shape.
/// </summary>
public class ConfirmEmailResponseDto
{
    public string Message { get; set; } = string.Empty;
    public string? RoleName { get; set; }
}

public class ForgotPasswordResponseDto
{
    public string Message { get; set; } = string.Empty;
    public string? RoleName { get; set; }
}

public class ResetPasswordResponseDto
{
    public string Message { get; set; } = string.Empty;
    public string? RoleName { get; set; }
}
