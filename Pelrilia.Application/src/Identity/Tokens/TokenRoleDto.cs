using Pelrilia.Shared.Authorization;

namespace Pelrilia.Application.Identity.Tokens;

/// <summary>
/// Role metadata embedded in JWTs so mobile clients can display role names/descriptions.
/// AccountType allows client-side filtering of roles based on the current user type.
/// </summary>
public record TokenRoleDto(
    string Id,
    string? Description,
    bool IsDefault,
    string? DisplayName,
    RoleAccountType AccountType);
