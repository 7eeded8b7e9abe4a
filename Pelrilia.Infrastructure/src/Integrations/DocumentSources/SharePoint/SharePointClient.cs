/*
 * Reads a SharePoint site's document library through Microsoft Graph, signing in as an app
 * registration. It gets a client-credentials token and caches it, turns a configured site id into
 * a Graph site address, and offers a connection test, folder-path resolution, delta listing and
 * file download. Each public method first gets or reuses the token and writes it into the shared
 * HttpClient's default Authorization header. It then sends its GET requests through one Polly
 * retry policy. A sync can resolve a folder path to a drive and folder id, page through delta
 * results by passing back the returned link, and download files by drive and item id. The classes
 * after the client are JSON shapes for Graph responses, the settings, and an exception that
 * carries the HTTP status.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Polly;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources.SharePoint;

/// <summary>
/// SharePoint Online client using Microsoft Graph API
/// </summary>
public class SharePointClient
{
    /// <summary>
    /// All calls share this client, and its default Authorization header is overwritten with the
    /// current bearer token before each Graph request made here.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly SharePointSettings _settings;
    private readonly ILogger<SharePointClient> _logger;
    private readonly IAsyncPolicy<HttpResponseMessage> _retryPolicy;
    /// <summary>
    /// _accessToken and _tokenExpiry form the token cache. Expiry starts at MinValue, so the first
    /// call always requests a token.
    /// </summary>
    private string? _accessToken;
    private DateTime _tokenExpiry = DateTime.MinValue;

    public SharePointClient(
        HttpClient httpClient,
        SharePointSettings settings,
        ILogger<SharePointClient> logger)
    {
        _httpClient = httpClient;
        _settings = settings;
        _logger = logger;

        // GraphBaseUrl must end with a slash so relative endpoints such as "sites/..." are
        // appended after the version segment. Absolute URIs, such as the token endpoint, ignore
        // BaseAddress. Setting BaseAddress or Timeout on an HttpClient that has already sent a
        // request throws, so the injected client must be unused.
        _httpClient.BaseAddress = new Uri(settings.GraphBaseUrl);
        // The timeout applies to each attempt separately. A timed-out attempt surfaces as a
        // cancellation exception, which the retry policy below does not handle.
        _httpClient.Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds);
        // The retry policy below retries on an HttpRequestException thrown by a send and on any
        // non-success response, 429 included. Because 404, 401, 403 and 410 also count, the status
        // checks in the methods see only the last attempt's response.
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));

        // Polly retry policy
        _retryPolicy = Policy
            .Handle<HttpRequestException>()
            .OrResult<HttpResponseMessage>(msg => !msg.IsSuccessStatusCode || msg.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            .WaitAndRetryAsync(
                settings.MaxRetries,
                retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                onRetry: (outcome, timespan, retryCount, context) =>
                {
                    // retryCount runs from 1 to MaxRetries and the wait is 2^retryCount seconds.
                    // With the default of 3 retries the waits are 2000, 4000 and 8000 ms, and a
                    // request is sent at most four times.
                    _logger.LogWarning(
                        "SharePoint API request failed. Retry {RetryCount} after {Delay}ms",
                        retryCount, timespan.TotalMilliseconds);
                });
    }

    /// <summary>
    /// Get OAuth2 access token using Client Credentials flow
    /// </summary>
    private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The cached token is reused while UtcNow is before the stored expiry, which is set a
        // minute short of the token's real lifetime.
        if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry)
        {
            return _accessToken;
        }

        try
        {
            // The endpoint is AuthorityHost, then TenantId, then /oauth2/v2.0/token. AuthorityHost
            // needs its trailing slash because TenantId is appended directly.
            var tokenEndpoint = $"{_settings.AuthorityHost}{_settings.TenantId}/oauth2/v2.0/token";
            
            // Client-credentials grant: the .default scope requests the Graph application
            // permissions already granted to the app, with no user involved.
            var formData = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", _settings.ClientId),
                new KeyValuePair<string, string>("client_secret", _settings.ClientSecret),
                new KeyValuePair<string, string>("scope", "https://graph.microsoft.com/.default"),
                new KeyValuePair<string, string>("grant_type", "client_credentials")
            });

            // The token request is sent directly rather than through the retry policy, so a single
            // failed response ends this call.
            var response = await _httpClient.PostAsync(tokenEndpoint, formData, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                
                // Parse error for better logging
                var errorMessage = $"SharePoint OAuth token request failed with status {response.StatusCode}.";
                // Only the exception text is shaped here; the log entry below always records the
                // raw body. A description with either secret marker gets secret guidance.
                // Otherwise, one with the other code or the word "Application" gets
                // app-registration guidance, and any other description is appended. Without
                // error_description the "error" field is appended, and a body that is not JSON is
                // appended whole by the catch.
                try
                {
                    var errorJson = JsonDocument.Parse(errorContent);
                    if (errorJson.RootElement.TryGetProperty("error_description", out var errorDesc))
                    {
                        var errorDescription = errorDesc.GetString() ?? "";
                        if (errorDescription.Contains("AADSTS7000215") || errorDescription.Contains("Invalid client secret"))
                        {
                            errorMessage = "Invalid client secret provided. Ensure you are using the Secret VALUE (the actual secret string), not the Secret ID (GUID). In Azure AD, when creating a client secret, copy the 'Value' field immediately as it's only shown once. The 'Secret ID' is not the secret value.";
                        }
                        else if (errorDescription.Contains("AADSTS700016") || errorDescription.Contains("Application"))
                        {
                            errorMessage = "Application not found in the tenant. Verify the Client ID (Application ID) is correct and the app registration exists.";
                        }
                        else
                        {
                            errorMessage += " " + errorDescription;
                        }
                    }
                    else if (errorJson.RootElement.TryGetProperty("error", out var error))
                    {
                        errorMessage += " Error: " + error.GetString();
                    }
                }
                catch
                {
                    errorMessage += " Error: " + errorContent;
                }

                _logger.LogError("SharePoint OAuth token request failed. Status: {StatusCode}, Response: {ErrorContent}, TenantId: {TenantId}, ClientId: {ClientId}",
                    response.StatusCode, errorContent, _settings.TenantId, _settings.ClientId);
                // This is thrown inside the try, so the outer catch logs it a second time before
                // rethrowing.
                throw new HttpRequestException(errorMessage);
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var tokenResponse = JsonSerializer.Deserialize<SharePointTokenResponse>(responseContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A missing or empty access_token leaves the cache untouched and fails the call.
            if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                _logger.LogError("SharePoint token response was null or missing access token. Response: {ResponseContent}", responseContent);
                throw new InvalidOperationException("Failed to obtain access token from SharePoint");
            }

            _accessToken = tokenResponse.AccessToken;
            // Example: expires_in 3600 gives an expiry 3540 s from now. With expires_in of 60 or
            // less the expiry is already past, so every call fetches a new token.
            _tokenExpiry = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn - 60); // Refresh 1 minute before expiry

            _logger.LogInformation("SharePoint access token obtained successfully");
            _logger.LogInformation("Token expires at: {TokenExpiry} (UTC)", _tokenExpiry);
            return _accessToken;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get SharePoint access token");
            throw;
        }
    }

    /// <summary>
    /// Normalize SharePoint Site ID to the format required by Microsoft Graph API
    /// Format: hostname:/sites/sitename or hostname,site-guid,web-guid
    /// </summary>
    private string NormalizeSiteId(string siteId)
    {
        // Null or blank input is returned unchanged, and callers then build "sites/" followed by
        // that value.
        if (string.IsNullOrWhiteSpace(siteId))
        {
            return siteId;
        }

        // Trimming first lets a padded value still match the scheme prefixes below.
        var normalized = siteId.Trim();

        // Remove https:// or http:// prefix if present
        if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring(8);
        }
        else if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring(7);
        }

        // If it already contains colon and forward slash (Format: hostname:/sites/sitename), make sure it ends with a colon
        if (normalized.Contains(":/"))
        {
            // Example: "host:/sites/team" becomes "host:/sites/team:". The trailing colon closes
            // the path, so a suffix such as "/drive" appended by a caller forms
            // "sites/host:/sites/team:/drive".
            if (!normalized.EndsWith(":"))
            {
                normalized = normalized + ":";
            }
            return normalized;
        }

        // If it contains a comma, the part before it decides the format
        var commaIndex = normalized.IndexOf(',');
        // A comma at index 0 is not treated as a separator and falls through to the slash check.
        // "host,siteguid,webguid" has no slash before its first comma and is returned unchanged.
        if (commaIndex > 0)
        {
            var hostPart = normalized.Substring(0, commaIndex);
            if (hostPart.Contains("/"))
            {
                // Format: hostname/sites/sitename,... - use the path form
                var slashIndex = hostPart.IndexOf('/');
                // Example: "host/sites/team,guid" becomes "host:/sites/team:". Everything after
                // the first comma is dropped.
                return $"{hostPart.Substring(0, slashIndex)}:{hostPart.Substring(slashIndex)}:";
            }

            // Format: hostname,site-guid,web-guid - already correct
            return normalized;
        }

        // If it contains forward slash, it's in the format hostname/sites/sitename, normalize it
        if (normalized.Contains("/"))
        {
            // Example: "host/sites/team/sub" gives hostname "host" and path "/sites/team/sub",
            // producing "host:/sites/team/sub:". The path is cut from the whole string at its
            // first slash, so deeper segments are kept.
            var parts = normalized.Split('/');
            if (parts.Length >= 2)
            {
                var hostname = parts[0];
                var path = normalized.Substring(normalized.IndexOf('/'));
                return $"{hostname}:{path}:";
            }
        }

        // If it's just a hostname, we can't determine the full site ID automatically
        // Return as is and let the API validate it
        return normalized;
    }

    /// <summary>
    /// Test connection to SharePoint
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // This method never throws. Any exception, including a token failure, is logged and
        // reported as false, and a non-success response also yields false after logging.
        try
        {
            var token = await GetAccessTokenAsync(cancellationToken);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Normalize the Site ID
            var normalizedSiteId = NormalizeSiteId(_settings.SiteId);
            
            // Test by getting site information
            var endpoint = $"sites/{normalizedSiteId}";
            
            _logger.LogInformation("Testing SharePoint connection. Original SiteId: {OriginalSiteId}, Normalized: {NormalizedSiteId}, Endpoint: {Endpoint}", 
                _settings.SiteId, normalizedSiteId, endpoint);
            
            // The request fetches site metadata for sites/{normalized}. Only the status decides
            // the result, and the body is read only on failure.
            var response = await _retryPolicy.ExecuteAsync(async () =>
                await _httpClient.GetAsync(endpoint, cancellationToken));

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("SharePoint site access failed. Status: {StatusCode}, Response: {ErrorContent}, SiteId: {SiteId}", 
                    response.StatusCode, errorContent, normalizedSiteId);
                
                // Try to parse error details
                try
                {
                    // This is diagnostic only. GetProperty throws when error.message is missing,
                    // and that or invalid JSON is swallowed without changing the result.
                    var errorJson = System.Text.Json.JsonDocument.Parse(errorContent);
                    if (errorJson.RootElement.TryGetProperty("error", out var error))
                    {
                        var errorMessage = error.GetProperty("message").GetString();
                        // A message containing "Invalid site" or "NotFound" adds a log entry
                        // listing the accepted site id forms.
                        if (errorMessage?.Contains("Invalid site") == true || errorMessage?.Contains("NotFound") == true)
                        {
                            _logger.LogError("SharePoint Site ID format may be incorrect. Expected format: 'hostname:/sites/sitename' or 'hostname,site-guid,web-guid'. Current: {SiteId}", normalizedSiteId);
                        }
                    }
                }
                catch
                {
                    // If error parsing fails, continue with original error
                }
            }

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to test connection to SharePoint");
            return false;
        }
    }

    /// <summary>
    /// Get the drive ID for the configured site (used as fallback when driveId is not provided)
    /// </summary>
    private async Task<string> GetDriveIdAsync(CancellationToken cancellationToken)
    {
        // A non-success status throws HttpRequestException, and a body without a non-empty "id"
        // throws InvalidOperationException, so callers always get a usable id or an exception.
        var token = await GetAccessTokenAsync(cancellationToken);
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var normalizedSiteId = NormalizeSiteId(_settings.SiteId);
        // sites/{id}/drive returns the site's default document library. Its id is used wherever a
        // drive id is not supplied.
        var endpoint = $"sites/{normalizedSiteId}/drive";
        
        _logger.LogDebug("Getting drive ID for site: {SiteId}", normalizedSiteId);
        
        var response = await _retryPolicy.ExecuteAsync(async () =>
            await _httpClient.GetAsync(endpoint, cancellationToken));

        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError("Failed to get drive ID. Status: {StatusCode}, Response: {ErrorContent}", 
                response.StatusCode, errorContent);
            throw new HttpRequestException($"SharePoint API returned {response.StatusCode} when getting drive ID");
        }

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var driveResponse = JsonDocument.Parse(content);
        if (!driveResponse.RootElement.TryGetProperty("id", out var driveIdElement))
        {
            throw new InvalidOperationException("Drive response did not contain 'id' property");
        }
        var driveId = driveIdElement.GetString();
        
        if (string.IsNullOrEmpty(driveId))
        {
            throw new InvalidOperationException("Drive ID is null or empty");
        }
        
        _logger.LogDebug("Retrieved drive ID: {DriveId}", driveId);
        return driveId;
    }

    /// <summary>
    /// Resolve a folder path to its Drive ID and folder ID using SharePoint Graph API
    /// This allows using shared folder links or any folder path the user has access to
    /// </summary>
    public async Task<SharePointFolderResolution> ResolveFolderPathAsync(
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Up to two Graph lookups are made: the site's default drive, then the item found by
            // path inside that drive. The path is always resolved against the default drive.
            var token = await GetAccessTokenAsync(cancellationToken);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Get the default drive first (we need a drive to resolve paths)
            var driveId = await GetDriveIdAsync(cancellationToken);

            // Construct endpoint based on folder path
            // If folderPath is null or empty, use root
            string endpoint;
            // Example: "Reports/Q1" gives drives/{driveId}/root:/Reports/Q1, with folderPath
            // inserted exactly as given. Null or empty addresses the drive's root item.
            if (string.IsNullOrEmpty(folderPath))
            {
                endpoint = $"drives/{driveId}/root";
            }
            else
            {
                // Use path-based addressing: /drives/{drive-id}/root:/{path}
                endpoint = $"drives/{driveId}/root:/{folderPath}";
            }

            _logger.LogInformation("Resolving SharePoint folder path: {FolderPath}, Endpoint: {Endpoint}", 
                folderPath ?? "root", endpoint);

            var response = await _retryPolicy.ExecuteAsync(async () =>
                await _httpClient.GetAsync(endpoint, cancellationToken));

            // A 404 gets its own message and keeps the status in the exception. By this point the
            // retry policy has already resent the request.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("SharePoint folder not found. Status: {StatusCode}, Path: {FolderPath}, Response: {ErrorContent}", 
                    response.StatusCode, folderPath ?? "root", errorContent);
                throw new HttpRequestException($"SharePoint folder not found: '{folderPath ?? "root"}'. Please verify the folder path exists in the SharePoint site.", null, response.StatusCode);
            }

            // Other failures are thrown without a status code attached.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("SharePoint folder resolution failed. Status: {StatusCode}, Path: {FolderPath}, Response: {ErrorContent}", 
                    response.StatusCode, folderPath ?? "root", errorContent);
                throw new HttpRequestException($"SharePoint API returned {response.StatusCode} when resolving folder path");
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<SharePointDriveItem>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Deserialization relies on case-insensitive matching of Graph's camelCase names such
            // as id and parentReference.
            if (result == null || string.IsNullOrEmpty(result.Id))
            {
                throw new InvalidOperationException("Failed to resolve folder: response did not contain folder ID");
            }

            // The item's parentReference.driveId might be different from the Drive we used to resolve
            // For shared folders, the actual drive might be different, so we use the one from the response
            var actualDriveId = result.ParentReference?.DriveId ?? driveId;

            _logger.LogInformation("Resolved SharePoint folder. FolderId: {FolderId}, DriveId: {DriveId}, Path: {FolderPath}", 
                result.Id, actualDriveId, folderPath ?? "root");

            // These values match the folderId and driveId parameters of GetDriveItemsAsync and
            // DownloadFileAsync.
            return new SharePointFolderResolution
            {
                FolderId = result.Id,
                DriveId = actualDriveId
            };
        }
        catch (HttpRequestException)
        {
            // HttpRequestException passes through without another log entry here, while any other
            // exception is logged and then rethrown.
            throw; // Re-throw HTTP exceptions as-is
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve SharePoint folder path: {FolderPath}", folderPath ?? "root");
            throw;
        }
    }

    /// <summary>
    /// Get folder contents (drive items) from SharePoint using delta query
    /// </summary>
    public async Task<SharePointDriveItemsResponse> GetDriveItemsAsync(
        string? deltaLink = null,
        string? folderId = null,
        string? driveId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var token = await GetAccessTokenAsync(cancellationToken);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Delta endpoint for incremental sync
            string endpoint;
            // A non-empty deltaLink wins, and folderId and driveId are then ignored. Example:
            // GraphBaseUrl + "drives/d/root/delta?token=t" becomes "drives/d/root/delta?token=t".
            // A link that doesn't start with GraphBaseUrl stays absolute and bypasses BaseAddress.
            // Any link under GraphBaseUrl, including a returned NextLink, is followed this way.
            if (!string.IsNullOrEmpty(deltaLink))
            {
                // Use delta link for incremental sync
                endpoint = deltaLink.Replace(_settings.GraphBaseUrl, "");
            }
            else if (string.IsNullOrEmpty(folderId))
            {
                // Get root folder delta
                var normalizedSiteId = NormalizeSiteId(_settings.SiteId);
                // With neither a link nor a folder, the delta runs over the root of the site's
                // default drive.
                endpoint = $"sites/{normalizedSiteId}/drive/root/delta";
            }
            else
            {
                // Get subfolder delta - use the folder's driveId if provided, otherwise "root"
                var targetDriveId = driveId ?? "root";
                // When driveId is null the literal "root" is used as the drive segment, giving
                // drives/root/items/{folderId}/delta.
                endpoint = $"drives/{targetDriveId}/items/{folderId}/delta";
            }

            _logger.LogInformation("Fetching SharePoint drive items. Endpoint: {Endpoint}", endpoint);

            var response = await _retryPolicy.ExecuteAsync(async () =>
                await _httpClient.GetAsync(endpoint, cancellationToken));

            // Handle 410 Gone for expired delta tokens
            if (response.StatusCode == System.Net.HttpStatusCode.Gone)
            {
                // A 410 means the stored delta link can no longer be used, and the caller must
                // start again without deltaLink. SharePointApiException derives from
                // HttpRequestException, so the catch below rethrows these without logging them
                // again.
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("SharePoint delta token expired (410 Gone). Full resync required. Response: {ErrorContent}", errorContent);
                throw new SharePointApiException("SharePoint delta token expired. Full resync required.", response.StatusCode);
            }

            // Handle 401/403 for token issues
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || 
                response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // 401 and 403 get their own message. Like every SharePointApiException here, this
                // one carries the status so callers can tell it apart from other failures.
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("SharePoint authentication/authorization failed. Status: {StatusCode}, Response: {ErrorContent}", 
                    response.StatusCode, errorContent);
                throw new SharePointApiException($"SharePoint API authentication/authorization failed: {response.StatusCode}", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("SharePoint API error: {StatusCode} - {Content}", response.StatusCode, errorContent);
                throw new SharePointApiException($"SharePoint API returned {response.StatusCode}", response.StatusCode);
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // The JSON "value" array maps to Value. The "@odata." properties don't map to NextLink
            // or Delta, so they are read separately below.
            var result = JsonSerializer.Deserialize<SharePointDriveItemsResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Extract delta link if present
            if (content.Contains("@odata.deltaLink"))
            {
                // Graph puts nextLink on every page but the last and deltaLink on the last.
                // deltaLink is checked first, so NextLink stays null when both appear. The
                // Contains test avoids a second parse when neither is present.
                if (JsonDocument.Parse(content).RootElement.TryGetProperty("@odata.deltaLink", out var deltaLinkProp))
                {
                    result.Delta = new SharePointDelta { DeltaLink = deltaLinkProp.GetString() };
                }
            }
            else if (content.Contains("@odata.nextLink"))
            {
                if (JsonDocument.Parse(content).RootElement.TryGetProperty("@odata.nextLink", out var nextLinkProp))
                {
                    result.NextLink = nextLinkProp.GetString();
                }
            }

            // A null deserialization result is replaced by an empty response whose Value is an
            // empty list.
            return result ?? new SharePointDriveItemsResponse();
        }
        catch (HttpRequestException)
        {
            throw; // Re-throw HTTP exceptions as-is
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get drive items from SharePoint");
            throw;
        }
    }

    /// <summary>
    /// Download file content from SharePoint
    /// </summary>
    public async Task<Stream> DownloadFileAsync(
        string driveItemId,
        string? driveId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Without driveId, an extra request fetches the site's default drive id before the
            // download.
            var token = await GetAccessTokenAsync(cancellationToken);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Use provided driveId, or get it from the site
            var targetDriveId = driveId ?? await GetDriveIdAsync(cancellationToken);
            var endpoint = $"drives/{targetDriveId}/items/{driveItemId}/content";
            
            _logger.LogInformation("Downloading file from SharePoint. DriveId: {DriveId}, ItemId: {ItemId}, Endpoint: {Endpoint}", 
                targetDriveId, driveItemId, endpoint);
            
            // ResponseHeadersRead completes once headers arrive, so the file body is not buffered
            // in memory. A retry resends the whole request.
            var response = await _retryPolicy.ExecuteAsync(async () =>
                await _httpClient.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken));

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("SharePoint download error: {StatusCode} - {Content}", response.StatusCode, errorContent);
                throw new HttpRequestException($"SharePoint API returned {response.StatusCode}");
            }

            // The stream reads from the open response, and the caller owns it and must dispose it.
            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Every failure is logged here, including ones already logged above, and then
            // rethrown.
            _logger.LogError(ex, "Failed to download file {DriveItemId} from SharePoint", driveItemId);
            throw;
        }
    }
}

/// <summary>
/// SharePoint drive items response
/// </summary>
public class SharePointDriveItemsResponse
{
    /// <summary>
    /// This list is filled from the JSON "value" array and stays empty when the array is absent.
    /// </summary>
    public List<SharePointDriveItem> Value { get; set; } = new();
    public string? NextLink { get; set; }
    public SharePointDelta? Delta { get; set; }
}

/// <summary>
/// SharePoint drive item (file or folder)
/// </summary>
public class SharePointDriveItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public long Size { get; set; }
    public string? WebUrl { get; set; }
    public DateTime LastModifiedDateTime { get; set; }
    public DateTime CreatedDateTime { get; set; }
    /// <summary>
    /// Graph sends the file facet for files and the folder facet for folders, so which of these two
    /// is non-null tells the item kind.
    /// </summary>
    public SharePointFile? File { get; set; }
    public SharePointFolder? Folder { get; set; }
    public SharePointFileSystemInfo? FileSystemInfo { get; set; }
    public SharePointHashes? Hashes { get; set; }
    /// <summary>
    /// ResolveFolderPathAsync prefers ParentReference.DriveId over the default drive it queried.
    /// </summary>
    public SharePointParentReference? ParentReference { get; set; }
    public bool? Deleted { get; set; }
}

public class SharePointFile
{
    public string? MimeType { get; set; }
    public SharePointHashes? Hashes { get; set; }
}

public class SharePointFolder
{
    public int ChildCount { get; set; }
}

public class SharePointFileSystemInfo
{
    public DateTime LastModifiedDateTime { get; set; }
}

public class SharePointHashes
{
    public string? Sha1Hash { get; set; }
    public string? QuickXorHash { get; set; }
}

public class SharePointParentReference
{
    public string? DriveId { get; set; }
    public string? Id { get; set; }
    public string? Path { get; set; }
}

/// <summary>
/// This wraps the link to store and later pass as the deltaLink argument.
/// </summary>
public class SharePointDelta
{
    public string DeltaLink { get; set; }
}

/// <summary>
/// SharePoint settings
/// </summary>
public class SharePointSettings
{
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    /// <summary>
    /// Besides the form in the trailing comment, NormalizeSiteId also accepts http(s) URLs,
    /// "host/path" and "host:/path" forms.
    /// </summary>
    public string SiteId { get; set; } // hostname,sitecollection-id,site-id
    public string? DriveId { get; set; }
    public string? FolderPath { get; set; }
    /// <summary>
    /// TimeoutSeconds applies to each attempt. MaxRetries counts extra attempts after the first, so
    /// 3 means up to four sends.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public int MaxRetries { get; set; } = 3;
    /// <summary>
    /// The trailing slash is needed for relative endpoints. This exact prefix is also stripped from
    /// delta links.
    /// </summary>
    public string GraphBaseUrl { get; set; } = "https://graph.microsoft.com/v1.0/";
    /// <summary>
    /// The trailing slash is needed because TenantId is appended directly.
    /// </summary>
    public string AuthorityHost { get; set; } = "https://login.microsoftonline.com/";
}

/// <summary>
/// SharePoint token response
/// </summary>
public class SharePointTokenResponse
{
    /// <summary>
    /// JsonPropertyName maps the OAuth response's snake_case field names onto these properties.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string AccessToken { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("token_type")]
    public string TokenType { get; set; }
    /// <summary>
    /// This is the token lifetime in seconds, used to compute the cache expiry.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
}

/// <summary>
/// Result of resolving a SharePoint folder path to Drive ID and folder ID
/// </summary>
public class SharePointFolderResolution
{
    /// <summary>
    /// Drive ID that contains the folder
    /// </summary>
    public string DriveId { get; set; }

    /// <summary>
    /// Folder ID (DriveItem ID) of the resolved folder
    /// </summary>
    public string FolderId { get; set; }
}

/// <summary>
/// Exception thrown when SharePoint API returns an error
/// </summary>
public class SharePointApiException : HttpRequestException
{
    /// <summary>
    /// This property hides the inherited HttpRequestException.StatusCode, which these constructors
    /// leave unset. Read the status through a SharePointApiException reference.
    /// </summary>
    public System.Net.HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// The status is optional, and the base constructor receives only the message.
    /// </summary>
    public SharePointApiException(string message, System.Net.HttpStatusCode? statusCode = null) 
        : base(message)
    {
        StatusCode = statusCode;
    }

    public SharePointApiException(string message, Exception innerException, System.Net.HttpStatusCode? statusCode = null) 
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }
}
