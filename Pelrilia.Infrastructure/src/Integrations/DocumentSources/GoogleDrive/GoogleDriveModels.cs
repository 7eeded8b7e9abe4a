/*
 * Holds the settings the Drive client reads and the shape of the OAuth token reply. The token
 * fields bind to snake_case JSON names through attributes.
 */
using System.Text.Json.Serialization;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources.GoogleDrive;

public class GoogleDriveSettings
{
    public string ServiceAccountEmail { get; set; }
    public string PrivateKey { get; set; }
    public string? FolderId { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
    public int MaxRetries { get; set; } = 3;
    public string ApiBaseUrl { get; set; } = "https://www.googleapis.com/drive/v3/";
    public string TokenUri { get; set; } = "https://oauth2.googleapis.com/token";
}

public class GoogleDriveTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; }

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; }

    /// <summary>
    /// Given in seconds; the client caches the token for this value minus 60.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}
