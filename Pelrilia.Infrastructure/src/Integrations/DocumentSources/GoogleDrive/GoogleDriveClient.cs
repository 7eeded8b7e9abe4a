/*
 * Calls the Google Drive REST API as one service account. It signs an RS256 JWT with the account's
 * private key and exchanges it for a bearer token. The token is cached in fields until shortly
 * before expiry and put on the HttpClient's default headers before each list, download or probe
 * call. Those data calls run through one shared Polly retry policy, but the token exchange does
 * not. The other types here are JSON reply models, plus a converter that reads sizes given as
 * either numbers or strings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Polly;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources.GoogleDrive;

public class GoogleDriveClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<GoogleDriveClient> _logger;
    private readonly GoogleDriveSettings _settings;
    private readonly IAsyncPolicy<HttpResponseMessage> _retryPolicy;
    /// <summary>
    /// Holds the cached bearer token and the UTC instant after which it is refreshed; the MinValue
    /// start forces a fetch on the first call.
    /// </summary>
    private string? _accessToken;
    private DateTime _tokenExpiry = DateTime.MinValue;

    public GoogleDriveClient(
        HttpClient httpClient,
        GoogleDriveSettings settings,
        ILogger<GoogleDriveClient> logger)
    {
        _httpClient = httpClient;
        _settings = settings;
        _logger = logger;

        _httpClient.BaseAddress = new Uri(settings.ApiBaseUrl);
        _httpClient.Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds);
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));

        // Retries on HttpRequestException or any non-success status, 429 included, up to
        // MaxRetries times, waiting 2^attempt seconds. With the default 3 retries the waits are 2,
        // 4 and 8 seconds, for at most four attempts. The last response is handed back whether or
        // not it succeeded.
        _retryPolicy = Policy
            .Handle<HttpRequestException>()
            .OrResult<HttpResponseMessage>(msg => !msg.IsSuccessStatusCode || msg.StatusCode == HttpStatusCode.TooManyRequests)
            .WaitAndRetryAsync(
                settings.MaxRetries,
                retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                onRetry: (outcome, timespan, retryCount, context) =>
                {
                    _logger.LogWarning(
                        "Google Drive API request failed. Retry {RetryCount} after {Delay}ms",
                        retryCount, timespan.TotalMilliseconds);
                });
    }

    private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The cached token is reused while the current UTC time is before the stored expiry;
        // otherwise a new JWT is signed and exchanged.
        if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry)
            return _accessToken;

        try
        {
            var jwt = CreateJwt();

            var tokenUri = _settings.TokenUri;
            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer"),
                new KeyValuePair<string, string>("assertion", jwt)
            });

            // TokenUri is absolute, so it overrides BaseAddress. This POST is not wrapped in the
            // retry policy, so a single failure surfaces at once.
            var response = await _httpClient.PostAsync(tokenUri, formContent, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(
                    "Google OAuth token request failed. Status: {StatusCode}, Response: {Response}",
                    response.StatusCode, content);
                throw new InvalidOperationException($"Failed to obtain access token. Status: {response.StatusCode}, Response: {content}");
            }

            var tokenResponse = JsonSerializer.Deserialize<GoogleDriveTokenResponse>(
                content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                _logger.LogError(
                    "Google OAuth returned empty token. Response: {Response}",
                    content);
                throw new InvalidOperationException($"Failed to obtain access token. Response was empty or invalid: {content}");
            }

            _accessToken = tokenResponse.AccessToken;
            // Expiry is set 60 seconds before the server's lifetime ends: an ExpiresIn of 3600
            // keeps the token cached for 3540 seconds. A missing or zero ExpiresIn puts the expiry
            // in the past, so every call fetches a new token.
            _tokenExpiry = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn - 60);

            _logger.LogInformation("Google Drive access token obtained successfully");

            return _accessToken;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Google Drive access token");
            throw;
        }
    }

    /// <summary>
    /// Sets exp one hour after iat, so iat 1000 gives exp 4600. The issuer is the service account
    /// email, the audience is the token endpoint, and the scope is read-only Drive access. Header
    /// and claims are serialized to JSON, base64url-encoded and joined with a dot before signing.
    /// </summary>
    private string CreateJwt()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var expiry = now + 3600;

        var header = new { alg = "RS256", typ = "JWT" };
        var claim = new
        {
            iss = _settings.ServiceAccountEmail,
            scope = "https://www.googleapis.com/auth/drive.readonly",
            aud = "https://oauth2.googleapis.com/token",
            exp = expiry,
            iat = now
        };

        var headerJson = JsonSerializer.Serialize(header);
        var claimJson = JsonSerializer.Serialize(claim);

        var encodedHeader = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
        var encodedClaim = Base64UrlEncode(Encoding.UTF8.GetBytes(claimJson));

        var unsignedToken = $"{encodedHeader}.{encodedClaim}";
        var signature = SignWithRsa(unsignedToken, _settings.PrivateKey);

        return $"{unsignedToken}.{signature}";
    }

    /// <summary>
    /// Imports the PEM key text into a fresh RSA instance, disposed on return, and signs the UTF-8
    /// bytes of header.claims using SHA-256 with PKCS#1 v1.5 padding, which is what RS256 denotes.
    /// ImportFromPem throws if the text holds no recognizable PEM key.
    /// </summary>
    private static string SignWithRsa(string data, string privateKeyPem)
    {
        using var rsa = System.Security.Cryptography.RSA.Create();

        rsa.ImportFromPem(privateKeyPem);

        var dataBytes = Encoding.UTF8.GetBytes(data);
        var signature = rsa.SignData(dataBytes, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);

        return Base64UrlEncode(signature);
    }

    /// <summary>
    /// Turns standard Base64 into the URL-safe JWT form: '+' becomes '-', '/' becomes '_', and
    /// trailing '=' padding is removed, so "ab+/==" becomes "ab-_".
    /// </summary>
    private static string Base64UrlEncode(byte[] input)
    {
        return Convert.ToBase64String(input)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// Returns false instead of throwing on any failure, including token errors and exhausted
    /// retries. It returns true only when the about endpoint answers with a 2xx status.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var token = await GetAccessTokenAsync(cancellationToken);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var endpoint = "about?fields=user";

            var response = await _retryPolicy.ExecuteAsync(async () =>
                await _httpClient.GetAsync(endpoint, cancellationToken));

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to test connection to Google Drive");
            return false;
        }
    }

    public async Task<GoogleDriveFileListResponse> GetFilesAsync(
        string? pageToken = null,
        DateTime? modifiedAfter = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var token = await GetAccessTokenAsync(cancellationToken);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Requests only the file fields the adapter maps, plus nextPageToken, which drives the
            // callers' paging loops.
            var queryParams = new List<string>
            {
                "fields=files(id,name,mimeType,size,webViewLink,webContentLink,modifiedTime,createdTime,md5Checksum,parents,trashed,capabilities),nextPageToken"
            };

            // These search terms are joined with "and", so folders and trashed files are excluded
            // by the server.
            var qParams = new List<string>
            {
                "trashed=false",
                "mimeType!='application/vnd.google-apps.folder'"
            };

            if (!string.IsNullOrEmpty(_settings.FolderId))
            {
                // Backslashes are escaped before quotes so that the quote escape's own backslash
                // is not doubled: folder ID a'b becomes a\'b inside the quoted term.
                var folderId = _settings.FolderId.Replace("\\", "\\\\").Replace("'", "\\'");
                qParams.Add($"'{folderId}' in parents");
            }

            if (modifiedAfter.HasValue)
            {
                // Formatted to whole seconds with no fractional part and no offset; the DateTime's
                // Kind is not consulted.
                qParams.Add($"modifiedTime>'{modifiedAfter.Value:yyyy-MM-ddTHH:mm:ss}'");
            }

            // The whole query expression is percent-encoded as one value, as is the page token
            // below, so quotes, spaces and '!=' keep their meaning in the URL.
            queryParams.Add($"q={Uri.EscapeDataString(string.Join(" and ", qParams))}");

            if (!string.IsNullOrEmpty(pageToken))
            {
                queryParams.Add($"pageToken={Uri.EscapeDataString(pageToken)}");
            }

            // This is a relative path, resolved against the BaseAddress set in the constructor.
            var endpoint = $"files?{string.Join("&", queryParams)}";

            var response = await _retryPolicy.ExecuteAsync(async () =>
                await _httpClient.GetAsync(endpoint, cancellationToken));

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Google Drive API error: {StatusCode} - {Content}", response.StatusCode, content);
                throw new HttpRequestException($"Google Drive API returned {response.StatusCode}");
            }

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // A body that deserializes to null yields an empty response with no files and no next
            // token, which ends the callers' paging loops.
            return JsonSerializer.Deserialize<GoogleDriveFileListResponse>(jsonContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new GoogleDriveFileListResponse();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get files from Google Drive");
            throw;
        }
    }

    public async Task<Stream> DownloadFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        try
        {
            var token = await GetAccessTokenAsync(cancellationToken);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var endpoint = $"files/{fileId}?alt=media";

            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // buffered. The response is not disposed here, so the returned stream stays open until
            // the caller disposes it.
            var response = await _retryPolicy.ExecuteAsync(async () =>
                await _httpClient.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken));

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Google Drive download error: {StatusCode} - {Content}", response.StatusCode, content);
                throw new HttpRequestException($"Google Drive API returned {response.StatusCode}");
            }

            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download file {FileId} from Google Drive", fileId);
            throw;
        }
    }
}

/// <summary>
/// Reads a nullable long from either a JSON number or a numeric string, so 1024 and "1024" both
/// give 1024. Null, empty strings and unparseable strings such as "abc" give null. Write emits a
/// JSON number, or null when there is no value.
/// </summary>
public class GoogleDriveLongConverter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.String)
        {
            var stringValue = reader.GetString();
            if (string.IsNullOrEmpty(stringValue))
                return null;

            if (long.TryParse(stringValue, out var parsedValue))
                return parsedValue;

            return null;
        }

        if (reader.TokenType == JsonTokenType.Number)
            return reader.GetInt64();

        return null;
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        if (value.HasValue)
            writer.WriteNumberValue(value.Value);
        else
            writer.WriteNullValue();
    }
}

/// <summary>
/// Case-insensitive deserialization maps Drive's camelCase fields onto these properties. Files
/// defaults to an empty list, so a reply without it can still be iterated.
/// </summary>
public class GoogleDriveFileListResponse
{
    public List<GoogleDriveFile> Files { get; set; } = new();
    public string? NextPageToken { get; set; }
    public string? NewStartPageToken { get; set; }
}

public class GoogleDriveFile
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string MimeType { get; set; }

    [JsonConverter(typeof(GoogleDriveLongConverter))]
    public long? Size { get; set; }
    public string? WebViewLink { get; set; }
    public string? WebContentLink { get; set; }
    public DateTime? ModifiedTime { get; set; }
    public DateTime? CreatedTime { get; set; }
    public string? Md5Checksum { get; set; }
    public List<string>? Parents { get; set; }
    public bool? Trashed { get; set; }
    public GoogleDriveFileCapabilities? Capabilities { get; set; }
}

public class GoogleDriveFileCapabilities
{
    public bool CanDownload { get; set; }
    public bool CanEdit { get; set; }
}

public class GoogleDriveChangesResponse
{
    public List<GoogleDriveChange> Changes { get; set; } = new();
    public string? NextPageToken { get; set; }
    public string? NewStartPageToken { get; set; }
}

public class GoogleDriveChange
{
    public string ChangeType { get; set; }
    public DateTime Time { get; set; }
    public bool Removed { get; set; }
    public GoogleDriveFile? File { get; set; }
    public string? FileId { get; set; }
}

public class GoogleDriveStartPageTokenResponse
{
    public string StartPageToken { get; set; }
}
