namespace Pelrilia.Infrastructure.Auth;

public class SecuritySettings
{
    public bool RequireConfirmedAccount { get; set; }

    public JwtSettings JwtSettings { get; set; } = new();

    /// <summary>The key stored secrets are encrypted under; it comes from settings only.</summary>
    public string CredentialEncryptionKey { get; set; } = string.Empty;
}

public class JwtSettings
{
    /// <summary>The signing key; it comes from settings only.</summary>
    public string Key { get; set; } = string.Empty;

    public int TokenExpirationInMinutes { get; set; } = 60;

    public int RefreshTokenExpirationInDays { get; set; } = 7;
}
