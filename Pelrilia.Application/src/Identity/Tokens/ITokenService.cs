using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Identity.Tokens;

public interface ITokenService : ITransientService
{
    Task<TokenResponse> GetTokenAsync(TokenRequest request, string ipAddress, CancellationToken cancellationToken);

    Task<TokenResponse> RefreshTokenAsync(RefreshTokenRequest request, string ipAddress);
}

/// <summary>
/// The access token (a JWT carrying the user's roles, tenant, operator and role details), and the
/// refresh token that renews it.
/// </summary>
public record TokenResponse(string Token, string RefreshToken, DateTime RefreshTokenExpiryTime);
