/*
 * Contract for setting the current user from claims or a bare id.
 */
using System.Security.Claims;

namespace Pelrilia.Infrastructure.Auth;

public interface ICurrentUserInitializer
{
    void SetCurrentUser(ClaimsPrincipal user);
    void SetCurrentUserId(string userId);
}
