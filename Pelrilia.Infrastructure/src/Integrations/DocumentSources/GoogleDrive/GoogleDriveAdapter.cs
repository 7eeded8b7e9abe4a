/*
 * Exposes one stored document integration as a Google Drive source, handing all network work to a
 * single GoogleDriveClient built in the constructor. Listing and change checks both walk the paged
 * file listing until no next-page token comes back. Each file passes through the shared mapping
 * method on the way. Listing, download and change-check failures are logged and rethrown.
 * Connection validation turns every outcome into a result object instead.
 */
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources.GoogleDrive;

public class GoogleDriveAdapter : IDocumentSourceAdapter
{
    private readonly GoogleDriveClient _client;
    private readonly ILogger<GoogleDriveAdapter> _logger;

    public string ProviderName => "GoogleDrive";

    /// <summary>
    /// Integration fields are reused as Drive credentials: Username becomes the service account
    /// email, the decrypted EncryptedPassword must be PEM private key text, and ProjectId, when
    /// set, limits listings to that folder. Only the two endpoint URLs come from the injected
    /// settings; timeout and retry count are fixed here at 30 seconds and 3 retries.
    /// </summary>
    public GoogleDriveAdapter(
        DocumentIntegration integration,
        ICredentialEncryptionService encryptionService,
        ILogger<GoogleDriveAdapter> logger,
        IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory,
        GoogleDriveSettings endpoints)
    {
        _logger = logger;

        var privateKey = encryptionService.Decrypt(integration.EncryptedPassword);

        var settings = new GoogleDriveSettings
        {
            ServiceAccountEmail = integration.Username,
            PrivateKey = privateKey,
            FolderId = integration.ProjectId,
            TimeoutSeconds = 30,
            MaxRetries = 3,
            ApiBaseUrl = endpoints.ApiBaseUrl,
            TokenUri = endpoints.TokenUri
        };

        // The client constructor sets BaseAddress, timeout and the Accept header on this instance.
        // CreateClient returns a new HttpClient on each call, so those settings stay with this
        // adapter's client.
        var httpClient = httpClientFactory.CreateClient("GoogleDrive");
        _client = new GoogleDriveClient(httpClient, settings, loggerFactory.CreateLogger<GoogleDriveClient>());
    }

    public async Task<List<DocumentMetadata>> GetAvailableDocumentsAsync(string operatorId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Fetching documents from Google Drive for operator {OperatorId}", operatorId);

            var documents = new List<DocumentMetadata>();
            string? pageToken = null;

            do
            {
                // No modification filter is passed, so every page in the configured scope is
                // fetched; a null token asks for the first page.
                var fileList = await _client.GetFilesAsync(pageToken, cancellationToken: cancellationToken);

                // Trashed is nullable: a file with no trashed value counts as present, and only an
                // explicit true is dropped.
                var validFiles = fileList.Files.Where(f => f.Trashed != true);
                documents.AddRange(validFiles.Select(MapToDocumentMetadata));

                pageToken = fileList.NextPageToken;
            } while (!string.IsNullOrEmpty(pageToken));

            _logger.LogInformation("Retrieved {Count} documents from Google Drive", documents.Count);

            return documents;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get available documents from Google Drive");
            throw;
        }
    }

    public async Task<Stream> DownloadDocumentAsync(string documentId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Downloading document {DocumentId} from Google Drive", documentId);
            return await _client.DownloadFileAsync(documentId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download document {DocumentId} from Google Drive", documentId);
            throw;
        }
    }

    public async Task<SyncResult> CheckForUpdatesAsync(string operatorId, DateTime lastSync, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Checking for updates in Google Drive since {LastSync} for operator {OperatorId}",
                lastSync, operatorId);

            var result = new SyncResult();
            string? pageToken = null;

            do
            {
                // lastSync becomes the modifiedAfter filter, so only files changed after it are
                // listed; the client formats it to whole seconds without an offset.
                var fileList = await _client.GetFilesAsync(pageToken, lastSync, cancellationToken);

                foreach (var file in fileList.Files)
                {
                    // Trashed files are reported by ID only, with no metadata; every other file is
                    // mapped as an update.
                    if (file.Trashed == true)
                    {
                        result.DeletedDocumentIds.Add(file.Id);
                    }
                    else
                    {
                        var metadata = MapToDocumentMetadata(file);
                        result.UpdatedDocuments.Add(metadata);
                    }
                }

                pageToken = fileList.NextPageToken;
                // Recomputed on each page, so once the loop ends on an empty token HasMore is
                // false; all pages are merged into this one result.
                result.HasMore = !string.IsNullOrEmpty(pageToken);
            } while (!string.IsNullOrEmpty(pageToken));

            // Example: 5 updated and 2 deleted files give a TotalCount of 7.
            result.TotalCount = result.UpdatedDocuments.Count + result.DeletedDocumentIds.Count;

            _logger.LogInformation("Found {UpdatedCount} updated and {DeletedCount} deleted documents in Google Drive",
                result.UpdatedDocuments.Count, result.DeletedDocumentIds.Count);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check for updates in Google Drive");
            throw;
        }
    }

    public async Task<ConnectionValidationResult> ValidateConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Every path returns a result: a false probe gives CONNECTION_FAILED, HttpRequestException
        // gives HTTP_ERROR, and any other exception gives UNKNOWN_ERROR.
        try
        {
            _logger.LogInformation("Validating Google Drive connection");

            var isValid = await _client.TestConnectionAsync(cancellationToken);
            if (isValid)
            {
                _logger.LogInformation("Google Drive connection validated successfully");
                return ConnectionValidationResult.Success();
            }

            _logger.LogWarning("Google Drive connection validation failed");
            return ConnectionValidationResult.Failure(
                "Failed to connect to Google Drive",
                "CONNECTION_FAILED");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error during Google Drive connection validation");
            return ConnectionValidationResult.Failure($"HTTP error: {ex.Message}", "HTTP_ERROR");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during Google Drive connection validation");
            return ConnectionValidationResult.Failure($"Unexpected error: {ex.Message}", "UNKNOWN_ERROR");
        }
    }

    /// <summary>
    /// Title drops only the last extension, so "q3.report.pdf" gives "q3.report". FolderPath holds
    /// the first parent's ID, not a path. LastModified falls back to CreatedTime, then to the
    /// current UTC time, and Size falls back to 0. CanDownload uses bool.ToString(), giving "True"
    /// or "False", while a missing Capabilities object gives lowercase "true".
    /// </summary>
    private static DocumentMetadata MapToDocumentMetadata(GoogleDriveFile file)
    {
        return new DocumentMetadata
        {
            ExternalId = file.Id,
            Title = Path.GetFileNameWithoutExtension(file.Name),
            FileName = file.Name,
            ContentType = file.MimeType,
            FileSize = file.Size ?? 0,
            FolderPath = file.Parents?.FirstOrDefault(),
            FolderName = null,
            LastModified = file.ModifiedTime ?? file.CreatedTime ?? DateTime.UtcNow,
            Checksum = file.Md5Checksum,
            DownloadUrl = file.WebContentLink,
            Metadata = new Dictionary<string, string>
            {
                ["CreatedTime"] = (file.CreatedTime ?? DateTime.MinValue).ToString("O"),
                ["WebViewLink"] = file.WebViewLink ?? "",
                ["CanDownload"] = file.Capabilities?.CanDownload.ToString() ?? "true"
            }
        };
    }
}
