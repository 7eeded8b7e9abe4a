/*
 * Holds the request's ClaimsPrincipal, which CurrentUserMiddleware sets once before the rest of
 * the pipeline runs, and answers identity questions from its claims. Code that runs without a
 * request can set a bare user id instead, and GetUserId falls back to it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Shared.Authorization;

namespace Pelrilia.Infrastructure.Auth;

/// <summary>
/// The signed-in user of the request, as the middleware set it, or a user id set by code that
/// runs outside a request.
/// </summary>
public class CurrentUser : ICurrentUser, ICurrentUserInitializer
{
    private ClaimsPrincipal? _user;
    private Guid _userId = Guid.Empty;

    public string? Name => _user?.Identity?.Name;

    /// <summary>
    /// The NameIdentifier claim is used when the user is authenticated and the claim is a GUID.
    /// Otherwise the id from SetCurrentUserId is returned, or Guid.Empty if none was set.
    /// </summary>
    public Guid GetUserId() =>
        IsAuthenticated() && Guid.TryParse(_user!.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            ? id
            : _userId;

    /// <summary>
    /// An unauthenticated user gives an empty string, but an authenticated user without an email
    /// claim gives null.
    /// </summary>
    public string? GetUserEmail() => IsAuthenticated() ? _user!.FindFirstValue(ClaimTypes.Email) : string.Empty;

    public bool IsAuthenticated() => _user?.Identity?.IsAuthenticated is true;

    public bool IsInRole(string role) => _user?.IsInRole(role) is true;

    public IEnumerable<Claim> GetUserClaims() => _user?.Claims ?? [];

    public string GetTenant() => IsAuthenticated() ? _user!.FindFirstValue(PelriliaClaims.Tenant) ?? string.Empty : string.Empty;

    public string? GetOperatorId() => IsAuthenticated() ? _user!.FindFirstValue(PelriliaClaims.OperatorId) : null;

    /// <summary>
    /// A second call on the same instance throws, so each instance serves one request.
    /// </summary>
    public void SetCurrentUser(ClaimsPrincipal user)
    {
        if (_user != null)
        {
            throw new Exception("Method reserved for in-scope initialization");
        }

        _user = user;
    }

    public void SetCurrentUserId(string userId)
    {
        if (_userId != Guid.Empty)
        {
            throw new Exception("Method reserved for in-scope initialization");
        }

        // An empty id leaves the field unset, so a later call may still set it, and a value that
        // is not a GUID throws FormatException.
        if (!string.IsNullOrEmpty(userId))
        {
            _userId = Guid.Parse(userId);
        }
    }
}

public class CurrentUserMiddleware : IMiddleware
{
    private readonly ICurrentUserInitializer _currentUserInitializer;

    public CurrentUserMiddleware(ICurrentUserInitializer currentUserInitializer) =>
        _currentUserInitializer = currentUserInitializer;

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        _currentUserInitializer.SetCurrentUser(context.User);
        await next(context);
    }
}
