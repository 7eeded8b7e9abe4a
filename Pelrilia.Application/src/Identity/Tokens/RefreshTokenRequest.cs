/*
 * Pairs two strings, a token and a refresh token, in one immutable record with value equality.
 */
namespace Pelrilia.Application.Identity.Tokens;
public record RefreshTokenRequest(string Token, string RefreshToken);
