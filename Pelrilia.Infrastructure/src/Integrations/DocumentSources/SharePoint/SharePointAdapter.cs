/*
 * Adapts a SharePoint document library, reached through a SharePointClient over Microsoft Graph,
 * to the IDocumentSourceAdapter contract. The constructor turns a stored DocumentIntegration into
 * client settings. The listing and update-check methods then page through drive items, scoped to a
 * folder when one is configured; ResolveFolderAsync turns that folder path into folder and drive
 * IDs and caches them. Both paging methods save the latest delta link in shared instance state,
 * and CheckForUpdatesAsync starts from that link when one exists, so whichever method runs first
 * changes where the next update check begins. A 410 Gone response clears the delta link and folder
 * cache and restarts the query.
 */
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources.SharePoint;

/// <summary>
/// SharePoint implementation of the document source adapter using Microsoft Graph API.
/// Supports delta queries for efficient change tracking and folder path resolution.
/// </summary>
public class SharePointAdapter : IDocumentSourceAdapter
{
    /// <summary>
    /// Built once in the constructor and reused by every call on this adapter, so the settings it
    /// was given cannot change afterwards.
    /// </summary>
    private readonly SharePointClient _client;
    private readonly ILogger<SharePointAdapter> _logger;
    private readonly SharePointSettings _settings;
    /// <summary>
    /// Last delta link returned by Graph, written by both paging methods. Only CheckForUpdatesAsync
    /// reads it as a starting point, and a 410 Gone response clears it.
    /// </summary>
    private string? _deltaLink;
    /// <summary>
    /// Folder and drive IDs from ResolveFolderAsync. Both stay null until a folder path has been
    /// resolved, and the 410 handlers clear them to force a fresh lookup.
    /// </summary>
    private string? _cachedFolderId;
    private string? _cachedDriveId;

    public string ProviderName => "SharePoint";

    /// <summary>
    /// Creates a new SharePoint adapter using the provided integration configuration.
    /// </summary>
    public SharePointAdapter(
        DocumentIntegration integration,
        ICredentialEncryptionService encryptionService,
        ILogger<SharePointAdapter> logger,
        IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory,
        SharePointSettings endpoints)
    {
        _logger = logger;

        // The secret is decrypted before the ApiKey check below, so the decrypt call runs even
        // when the client ID turns out to be missing.
        var clientSecret = encryptionService.Decrypt(integration.EncryptedPassword);

        // Integration fields are reused for other purposes: BaseUrl holds the site ID and Username
        // holds the tenant ID. Timeout and retry counts are fixed at 30 seconds and 3; only the
        // Graph base URL and authority host come from the injected settings.
        _settings = new SharePointSettings
        {
            SiteId = integration.BaseUrl,
            TenantId = integration.Username,
            ClientId = integration.ApiKey ?? throw new ArgumentException("Client ID (API Key) is required for SharePoint"),
            ClientSecret = clientSecret,
            FolderPath = integration.BaseFolder,
            TimeoutSeconds = 30,
            MaxRetries = 3,
            GraphBaseUrl = endpoints.GraphBaseUrl,
            AuthorityHost = endpoints.AuthorityHost
        };

        // Asking the factory for the named client "SharePoint" applies whatever configuration is
        // registered under that name.
        var httpClient = httpClientFactory.CreateClient("SharePoint");
        _client = new SharePointClient(httpClient, _settings, loggerFactory.CreateLogger<SharePointClient>());
    }

    /// <summary>
    /// Resolves the folder path to a DriveItem ID and Drive ID.
    /// Uses cached values if already resolved.
    /// </summary>
    private async Task<(string FolderId, string DriveId)> ResolveFolderAsync(CancellationToken cancellationToken)
    {
        // Use cached values if available
        if (!string.IsNullOrEmpty(_cachedFolderId) && !string.IsNullOrEmpty(_cachedDriveId))
        {
            _logger.LogDebug("Using cached folder IDs. FolderId: {FolderId}, DriveId: {DriveId}",
                _cachedFolderId, _cachedDriveId);
            return (_cachedFolderId, _cachedDriveId);
        }

        // The cache above is used only when both IDs are non-empty; if either is missing, both are
        // looked up again and overwritten.
        _logger.LogInformation("Resolving SharePoint folder path: {FolderPath}", _settings.FolderPath ?? "root");
        var resolution = await _client.ResolveFolderPathAsync(_settings.FolderPath, cancellationToken);

        // Results are cached even when empty, and an empty value just makes the next call resolve
        // again.
        _cachedFolderId = resolution.FolderId;
        _cachedDriveId = resolution.DriveId;

        _logger.LogInformation(
            "Resolved SharePoint folder. FolderId: {FolderId}, DriveId: {DriveId}",
            _cachedFolderId, _cachedDriveId);

        return (_cachedFolderId, _cachedDriveId);
    }

    /// <summary>
    /// Retrieves all available documents from SharePoint.
    /// Uses delta queries to efficiently get new and changed documents.
    /// </summary>
    public async Task<List<DocumentMetadata>> GetAvailableDocumentsAsync(
        string operatorId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching documents from SharePoint for operator {OperatorId}", operatorId);

            var documents = new List<DocumentMetadata>();
            // Starts without the stored delta link, so this method returns the full current set of
            // files rather than only changes.
            var nextLink = default(string);
            string? folderId = null;
            string? driveId = null;

            // Resolve folder path if configured
            if (!string.IsNullOrEmpty(_settings.FolderPath))
            {
                (folderId, driveId) = await ResolveFolderAsync(cancellationToken);
            }

            do
            {
                SharePointDriveItemsResponse response;
                try
                {
                    // The first request passes a null link together with the folder and drive IDs;
                    // later requests pass the previous page's NextLink.
                    response = await _client.GetDriveItemsAsync(nextLink, folderId, driveId, cancellationToken);
                }
                catch (SharePointApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Gone)
                {
                    // 410 Gone means delta token expired - reset and retry
                    _logger.LogWarning("Delta token expired, performing full resync");
                    _deltaLink = null;

                    // Re-resolve folder for fresh delta
                    if (!string.IsNullOrEmpty(_settings.FolderPath))
                    {
                        _cachedFolderId = null;
                        _cachedDriveId = null;
                        (folderId, driveId) = await ResolveFolderAsync(cancellationToken);
                    }

                    // The retry passes a null link, so paging restarts from the first page with
                    // the freshly resolved IDs. A second 410 here is not caught locally and
                    // reaches the outer handler.
                    response = await _client.GetDriveItemsAsync(null, folderId, driveId, cancellationToken);
                }

                // Only entries with a File facet are kept, which drops folders. A null Deleted
                // flag counts as not deleted.
                var items = response.Value
                    .Where(item => item.File != null && !item.Deleted.GetValueOrDefault())
                    .Select(MapToDocumentMetadata);

                documents.AddRange(items);

                // Store delta link for future delta queries
                if (response.Delta?.DeltaLink != null)
                {
                    _deltaLink = response.Delta.DeltaLink;
                }

                // Paging ends when a response has no NextLink; an empty string ends it the same
                // way as null.
                nextLink = response.NextLink;
            }
            while (!string.IsNullOrEmpty(nextLink));

            _logger.LogInformation("Retrieved {Count} documents from SharePoint", documents.Count);
            return documents;
        }
        catch (Exception ex)
        {
            // Logs the failure, then rethrows with throw; so the caller receives the original
            // exception and stack trace.
            _logger.LogError(ex, "Failed to get available documents from SharePoint");
            throw;
        }
    }

    /// <summary>
    /// Downloads a specific document from SharePoint.
    /// </summary>
    public async Task<Stream> DownloadDocumentAsync(
        string documentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Downloading document {DocumentId} from SharePoint", documentId);
            // Uses the drive ID cached by ResolveFolderAsync. It is null when no folder path is
            // configured or when nothing has been resolved yet.
            return await _client.DownloadFileAsync(documentId, _cachedDriveId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download document {DocumentId} from SharePoint", documentId);
            throw;
        }
    }

    /// <summary>
    /// Checks for updates since last sync using delta queries.
    /// </summary>
    public async Task<SyncResult> CheckForUpdatesAsync(
        string operatorId,
        DateTime lastSync,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Checking for updates in SharePoint since {LastSync} for operator {OperatorId}",
                lastSync, operatorId);

            var result = new SyncResult();
            // Begins from the stored delta link when one exists, so only changes since the last
            // listing or update check are requested.
            var nextLink = _deltaLink;
            string? folderId = null;
            // When a delta link is used, these stay null and are passed to the client alongside
            // it.
            string? driveId = null;

            // Resolve folder if no delta link and folder path is configured
            if (string.IsNullOrEmpty(_deltaLink) && !string.IsNullOrEmpty(_settings.FolderPath))
            {
                (folderId, driveId) = await ResolveFolderAsync(cancellationToken);
            }

            do
            {
                SharePointDriveItemsResponse response;
                try
                {
                    response = await _client.GetDriveItemsAsync(nextLink, folderId, driveId, cancellationToken);
                }
                catch (SharePointApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Gone)
                {
                    _logger.LogWarning("Delta token expired, performing full resync");
                    _deltaLink = null;

                    if (!string.IsNullOrEmpty(_settings.FolderPath))
                    {
                        _cachedFolderId = null;
                        _cachedDriveId = null;
                        (folderId, driveId) = await ResolveFolderAsync(cancellationToken);
                    }

                    // Same recovery as in GetAvailableDocumentsAsync: the delta link and folder
                    // cache are cleared, and the query restarts without a link.
                    response = await _client.GetDriveItemsAsync(null, folderId, driveId, cancellationToken);
                }

                foreach (var item in response.Value)
                {
                    // Non-file entries are skipped before the deleted check, so a deletion is
                    // reported only when the entry still carries a File facet.
                    if (item.File == null)
                        continue;

                    if (item.Deleted.GetValueOrDefault())
                    {
                        // Deletions are recorded regardless of lastSync.
                        result.DeletedDocumentIds.Add(item.Id);
                    }
                    else if (item.LastModifiedDateTime > lastSync)
                    {
                        // Files that are not deleted count only when modified strictly after
                        // lastSync; a file whose LastModifiedDateTime equals lastSync is left out.
                        var metadata = MapToDocumentMetadata(item);
                        result.UpdatedDocuments.Add(metadata);
                    }
                }

                // Store delta link for future queries
                if (response.Delta?.DeltaLink != null)
                {
                    _deltaLink = response.Delta.DeltaLink;
                }

                nextLink = response.NextLink;
                result.HasMore = !string.IsNullOrEmpty(nextLink);
            }
            while (!string.IsNullOrEmpty(nextLink));

            // Counts both lists, so 3 updated and 2 deleted documents give a TotalCount of 5.
            result.TotalCount = result.UpdatedDocuments.Count + result.DeletedDocumentIds.Count;

            _logger.LogInformation(
                "Found {UpdatedCount} updated and {DeletedCount} deleted documents in SharePoint",
                result.UpdatedDocuments.Count, result.DeletedDocumentIds.Count);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check for updates in SharePoint");
            throw;
        }
    }

    /// <summary>
    /// Validates the SharePoint connection settings.
    /// </summary>
    public async Task<ConnectionValidationResult> ValidateConnectionAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Validating SharePoint connection");

            // A false result and thrown exceptions both become failure results, so this method
            // reports problems instead of throwing.
            var isValid = await _client.TestConnectionAsync(cancellationToken);

            if (isValid)
            {
                _logger.LogInformation("SharePoint connection validated successfully");
                return ConnectionValidationResult.Success();
            }

            _logger.LogWarning("SharePoint connection validation failed");
            return ConnectionValidationResult.Failure(
                "Failed to connect to SharePoint",
                "CONNECTION_FAILED");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error during SharePoint connection validation");
            // HttpRequestException is caught before the general handler, so HTTP and network
            // failures get the HTTP_ERROR code.
            return ConnectionValidationResult.Failure(
                $"HTTP error: {ex.Message}",
                "HTTP_ERROR");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during SharePoint connection validation");
            // Any other exception, cancellation included, maps to UNKNOWN_ERROR with its message.
            return ConnectionValidationResult.Failure(
                $"Unexpected error: {ex.Message}",
                "UNKNOWN_ERROR");
        }
    }

    /// <summary>
    /// Maps a SharePoint DriveItem to DocumentMetadata.
    /// </summary>
    private static DocumentMetadata MapToDocumentMetadata(SharePointDriveItem item)
    {
        // Title drops only the last extension, so "plan.v2.docx" becomes "plan.v2". Checksum
        // prefers the File facet's SHA-1 and falls back to the item-level hash. DownloadUrl is the
        // item's WebUrl, and FolderName is always null. CreatedDateTime is written in the
        // round-trip "O" format, and a missing parent reference gives an empty DriveId entry.
        return new DocumentMetadata
        {
            ExternalId = item.Id,
            Title = Path.GetFileNameWithoutExtension(item.Name),
            FileName = item.Name,
            ContentType = item.File?.MimeType ?? "application/octet-stream",
            FileSize = item.Size,
            FolderPath = item.ParentReference?.Path,
            FolderName = null,
            LastModified = item.LastModifiedDateTime,
            Checksum = item.File?.Hashes?.Sha1Hash ?? item.Hashes?.Sha1Hash,
            DownloadUrl = item.WebUrl,
            Metadata = new Dictionary<string, string>
            {
                { "CreatedDateTime", item.CreatedDateTime.ToString("O") },
                { "DriveId", item.ParentReference?.DriveId ?? "" }
            }
        };
    }
}
