/*
 * Issues access tokens to anonymous callers from either credentials or a refresh token, passing
 * the request to the token service together with the caller's IP address from GetIpAddress.
 */
using Pelrilia.Host.Controllers.Auth;
using Pelrilia.Application.Identity.Tokens;
using Pelrilia.Host.Controllers;
using Pelrilia.Infrastructure.OpenApi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;

namespace Pelrilia.Host.Controllers.Identity;

public sealed class TokensController : AuthBaseController
{
    private readonly ITokenService _tokenService;
    public TokensController(ITokenService tokenService) => this._tokenService = tokenService;

    [HttpPost("login")]
    [AllowAnonymous]
    [tenantidHeader]
    [OpenApiOperation("Request an access token using credentials.", "")]
    public Task<TokenResponse> GetTokenAsync(TokenRequest request, CancellationToken cancellationToken)
    {
        // Only login forwards the request's cancellation token; refresh does not.
        return _tokenService.GetTokenAsync(request, GetIpAddress(), cancellationToken);
    }

    [HttpPost("refresh")]
    [AllowAnonymous]
    [tenantidHeader]
    [OpenApiOperation("Request an access token using a refresh token.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Search))]
    public Task<TokenResponse> RefreshAsync(RefreshTokenRequest request)
    {
        return _tokenService.RefreshTokenAsync(request, GetIpAddress());
    }

    /// <summary>
    /// A present, non-empty X-Forwarded-For header wins and is passed as its full text, so several
    /// hops arrive comma-joined; otherwise the connection's remote address mapped to IPv4 is used,
    /// or "N/A" when there is none.
    /// </summary>
    private string GetIpAddress() =>
        Request.Headers.ContainsKey("X-Forwarded-For") && !string.IsNullOrEmpty(Request.Headers["X-Forwarded-For"])
        ? Request.Headers["X-Forwarded-For"].ToString()
        : HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "N/A";
}
