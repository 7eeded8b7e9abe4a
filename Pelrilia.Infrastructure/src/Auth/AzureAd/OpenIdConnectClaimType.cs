/*
 * Claim type constants: the short OpenID Connect issuer name and the Azure AD object-id URI.
 */
namespace Pelrilia.Infrastructure.Auth.AzureAd;

internal static class OpenIdConnectClaimTypes
{
    public const string Issuer = "iss";
}

internal static class AzureADClaimTypes
{
    public const string ObjectId = "http://schemas.microsoft.com/identity/claims/objectidentifier";
}
