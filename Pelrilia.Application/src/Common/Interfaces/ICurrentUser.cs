using System.Security.Claims;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// GetTenant and Name are non-nullable, while GetOperatorId and GetUserEmail may return null. Only
/// the latter two need null checks by callers.
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// Gets the user's display name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the user's unique ID.
    /// </summary>
    Guid GetUserId();

    /// <summary>
    /// Gets the user's email.
    /// </summary>
    string? GetUserEmail();

    /// <summary>
    /// Gets the identifier of the tenant the user may access.
    /// </summary>
    string GetTenant();

    /// <summary>
    /// Gets the operator ID of the current user.
    /// </summary>
    string? GetOperatorId();

    /// <summary>
    /// Determines if the user is authenticated.
    /// </summary>
    bool IsAuthenticated();

    /// <summary>
    /// Determines if the user is in the role.
    /// </summary>
    bool IsInRole(string role);

    /// <summary>
    /// Gets the claims of the current user.
    /// </summary>
    IEnumerable<Claim> GetUserClaims();
}
