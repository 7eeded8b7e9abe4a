/*
 * Connects one stored ClickHelp integration record to the generic document-source contract. The
 * constructor validates the record, builds ClickHelpSettings and a ClickHelpClient, and every
 * later call goes through that single client. Listing and update checks choose items the same way:
 * with a ProjectId they take that project's child items, falling back to filtering the full list;
 * without one they take root publications, optionally narrowed by a BaseFolder prefix. Downloads
 * start an export task, wait for it, then read the file back from storage at the same path.
 * AllowedFileTypes picks WebHelp (zip) or PDF in both the download and the metadata mapping, so
 * the two stay in step.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Core.Domain.Schema;
using Microsoft.Extensions.Logging;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources.ClickHelp;
    public class ClickHelpAdapter : IDocumentSourceAdapter
    {
    /// <summary>
    /// Created once at the end of the constructor; every method reads ProjectId and BaseFolder from
    /// its Settings, so scoping rules depend only on what was stored at construction.
    /// </summary>
    private readonly ClickHelpClient _client;
    private readonly ILogger<ClickHelpAdapter> _logger;
    /// <summary>
    /// Raw comma-separated list from the integration record, kept untrimmed; it is re-parsed on
    /// each use to decide between WebHelp and PDF.
    /// </summary>
    private readonly string? _allowedFileTypes;

        public string ProviderName => "ClickHelp";

        public ClickHelpAdapter(
            DocumentIntegration integration,
            ICredentialEncryptionService encryptionService,
            ILogger<ClickHelpAdapter> logger,
            IHttpClientFactory httpClientFactory,
            ILoggerFactory loggerFactory)
        {
            // Assigned first because every validation branch below logs before it throws.
            _logger = logger;

            // Log what we received from the database with key fields
            var maskedApiKey = MaskSensitiveValue(integration.ApiKey);
            // The masked values are computed once and reused in both information logs, so neither
            // log receives the raw username or API key.
            var maskedUsername = MaskSensitiveValue(integration.Username);
            var maskedEncryptedPassword = MaskSensitiveValue(integration.EncryptedPassword);
            _logger.LogInformation(
                "Initializing ClickHelp adapter with integration from database - " +
                "IntegrationId: {IntegrationId}, Name: {Name}, OperatorId: {OperatorId}, " +
                "BaseUrl: {BaseUrl}, Username: {Username} (masked, length: {UsernameLength}), " +
                "EncryptedPassword: {EncryptedPassword} (masked, length: {EncryptedPasswordLength}), " +
                "ProjectId: {ProjectId}, ApiKey: {ApiKey} (masked, length: {ApiKeyLength}), " +
                "IsActive: {IsActive}, SyncIntervalMinutes: {SyncIntervalMinutes}, " +
                "FailedSyncAttempts: {FailedSyncAttempts}, LastSyncAt: {LastSyncAt}, " +
                "NextSyncAt: {NextSyncAt}, AllowedFileTypes: {AllowedFileTypes}",
                integration.Id, integration.Name, integration.OperatorId,
                integration.BaseUrl, maskedUsername,
                integration.Username?.Length ?? 0,
                maskedEncryptedPassword,
                integration.EncryptedPassword?.Length ?? 0,
                integration.ProjectId, maskedApiKey, integration.ApiKey?.Length ?? 0,
                integration.IsActive, integration.SyncIntervalMinutes,
                integration.FailedSyncAttempts, integration.LastSyncAt,
                integration.NextSyncAt, integration.AllowedFileTypes ?? "(all)");

            // Copied before login validation; if validation throws, no adapter exists, so the
            // field is never observed unset.
            _allowedFileTypes = integration.AllowedFileTypes;

            // Username field contains the actual ClickHelp login (username or email)
            // Fallback: if Username is empty but EncryptedPassword exists, use EncryptedPassword as login (backward compatibility)
            string login;
            if (!string.IsNullOrWhiteSpace(integration.Username))
            {
                login = integration.Username;
                _logger.LogDebug("Using ClickHelp login from Username field");
            }
            else if (!string.IsNullOrWhiteSpace(integration.EncryptedPassword))
            {
                // Fallback for backward compatibility: treat EncryptedPassword as login if Username is empty
                login = encryptionService.Decrypt(integration.EncryptedPassword);
                _logger.LogWarning("ClickHelp integration {IntegrationId} is using old format (login in EncryptedPassword). Please update the integration to use Username field for the login.", integration.Id);
            }
            else
            {
                _logger.LogError("ClickHelp integration {IntegrationId} has empty login. Both Username and EncryptedPassword fields are empty. Please update the integration with the ClickHelp account login in the Username field.", integration.Id);
                throw new ArgumentException("ClickHelp account login is required (stored in Username field). The integration's Username and EncryptedPassword fields are both empty. Please update the integration credentials.");
            }

            // Ensure login is not null or empty after decryption
            login = login?.Trim() ?? string.Empty;
            // Only the decryption branch can reach this with a blank value, because the Username
            // branch already rejected whitespace; a null from Decrypt has been turned into an
            // empty string by the coalesce above.
            if (string.IsNullOrWhiteSpace(login))
            {
                _logger.LogError("ClickHelp integration {IntegrationId} has empty login. Username field length: {UsernameLength}, EncryptedPassword field length: {EncryptedPasswordLength}. Please update the integration with the ClickHelp account login in the Username field.", 
                    integration.Id, integration.Username?.Length ?? 0, integration.EncryptedPassword?.Length ?? 0);
                throw new ArgumentException("ClickHelp account login is required (stored in Username field). The login value is null, empty, or whitespace-only. Please update the integration credentials.");
            }

            // Ensure API key is not null or empty
            var apiKey = integration.ApiKey?.Trim() ?? string.Empty;
            // The trimmed key, not the raw field, is what goes into the settings, so leading or
            // trailing spaces in storage do not reach the HTTP client.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _logger.LogError("ClickHelp integration {IntegrationId} has empty API key. ApiKey field length: {ApiKeyLength}. Please update the integration with the ClickHelp API key in the ApiKey field.",
                    integration.Id, integration.ApiKey?.Length ?? 0);
                throw new ArgumentException("ClickHelp API key is required (stored in ApiKey field). The ApiKey value is null, empty, or whitespace-only. Please update the integration credentials.");
            }

            // Login and ApiKey arrive trimmed, while BaseUrl, ProjectId and BaseFolder are passed
            // as stored; ProjectId and BaseFolder are trimmed later at each point of use.
            var settings = new ClickHelpSettings
            {
                BaseUrl = integration.BaseUrl,
                Login = login,
                ApiKey = apiKey,
                ProjectId = integration.ProjectId,
                BaseFolder = integration.BaseFolder,
                TimeoutSeconds = 30,
                MaxRetries = 3
            };

            _logger.LogInformation(
                "ClickHelpAdapter initializing client - BaseUrl: {BaseUrl}, Login: {Login} (length: {LoginLength}), ApiKey: {ApiKey} (length: {ApiKeyLength}), ProjectId: {ProjectId}, BaseFolder: {BaseFolder}",
                settings.BaseUrl,
                maskedUsername,
                login?.Length ?? 0,
                maskedApiKey,
                integration.ApiKey?.Length ?? 0,
                settings.ProjectId,
                settings.BaseFolder ?? "(none)");

            // Requesting the named client "ClickHelp" from the factory applies whatever handler
            // and base configuration is registered under that name.
            var httpClient = httpClientFactory.CreateClient("ClickHelp");
            var clientLogger = loggerFactory.CreateLogger<ClickHelpClient>();
            // Built last, so any ArgumentException above leaves no half-configured client behind.
            _client = new ClickHelpClient(httpClient, settings, clientLogger);
        }

        /// <summary>
        /// Returns metadata for every selected publication; an empty list means either an unknown
        /// project or no matching items, and HTTP or other errors are logged and rethrown rather
        /// than swallowed.
        /// </summary>
        public async Task<List<DocumentMetadata>> GetAvailableDocumentsAsync(
            string operatorId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Fetching publications from ClickHelp for operator {OperatorId}", operatorId);

                List<ClickHelpProject> allItems;
                List<ClickHelpProject> publications;

                // When ProjectId is set: list only the publications of that project.
                if (!string.IsNullOrWhiteSpace(_client.Settings.ProjectId))
                {
                    // Trimmed so a stored value like " proj1 " still matches ids and the parent
                    // filters exactly.
                    var projectId = _client.Settings.ProjectId.Trim();

                    // The project lookup serves only as an existence check and for the log line; a
                    // null result ends the call with no documents and no further requests.
                    var scopedProject = await _client.GetProjectAsync(projectId, cancellationToken);
                    if (scopedProject == null)
                    {
                        _logger.LogWarning("ClickHelp project {ProjectId} not found or inaccessible. Returning no documents.", projectId);
                        return new List<DocumentMetadata>();
                    }
                    _logger.LogInformation("Fetched ClickHelp project by id: {ProjectId} ({Name})", projectId, scopedProject.Name);

                    // Fetch the publications of this project by parentId.
                    allItems = await _client.GetProjectsAsync(parentId: projectId, cancellationToken);
                    _logger.LogInformation("Fetched {Count} items (publications for project {ProjectId}) from ClickHelp API", allItems.Count, projectId);
                    
                    // When the parentId query returns nothing, the full unfiltered list is fetched
                    // and children are picked by ParentId or SourceProjectId, compared
                    // case-insensitively, so a publication linked either way is still found.
                    if (allItems.Count == 0)
                    {
                        var allFromApi = await _client.GetProjectsAsync(parentId: null, cancellationToken);
                        _logger.LogInformation("GET projects (no filter) returned {Total} items. Listing all: [{Items}]",
                            allFromApi.Count,
                            string.Join(", ", allFromApi.Select(p => $"Id={p.Id}, Title={p.Title ?? p.Name ?? "(null)"}, ParentId={p.ParentId ?? "(null)"}, SourceProjectId={p.SourceProjectId ?? "(null)"}")));

                        // Example: with projectId "proj1", an item with ParentId "PROJ1" or
                        // SourceProjectId "proj1" is kept, and one with both fields null is
                        // dropped.
                        allItems = allFromApi
                            .Where(p =>
                                string.Equals(p.ParentId, projectId, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(p.SourceProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        if (allItems.Count > 0)
                        {
                            _logger.LogInformation("Fallback: got {Count} publications for project {ProjectId} by filtering GET projects (parentId filter returned 0).", allItems.Count, projectId);
                        }
                        else
                        {
                            _logger.LogWarning("Project {ProjectId} has no publications. In ClickHelp, use Publish on the project to create a Publication (WebHelp/PDF etc. are export formats; the sync lists Publications). Then re-run sync.", projectId);
                        }
                    }

                    // This line logs Title before Name, while the mapping below prefers Name, so
                    // the logged label and the mapped title can differ for the same item.
                    _logger.LogInformation(
                        "Publications found in project {ProjectId}: {Count} - [{List}]",
                        projectId, allItems.Count,
                        string.Join(", ", allItems.Select(p => $"{p.Id} ({p.Title ?? p.Name ?? "Untitled"})")));
                }
                else
                {
                    // Without a ProjectId the root listing is used, and the IsPublication and
                    // BaseFolder filters below narrow it.
                    allItems = await _client.GetProjectsAsync(parentId: null, cancellationToken);
                }

                // The same ProjectId test chosen above is repeated here, so scoped results skip
                // the IsPublication filter entirely.
                if (!string.IsNullOrWhiteSpace(_client.Settings.ProjectId))
                {
                    // Scoped by parentId: use all returned items without filtering by IsPublication.
                    publications = allItems.ToList();
                    _logger.LogInformation("Using all {Count} items as publications (parentId scope)", publications.Count);
                }
                else
                {
                    // Root listing: only real publications.
                    publications = allItems.Where(p => p.IsPublication).ToList();
                    _logger.LogInformation("Found {TotalCount} items, {PublicationCount} are publications", allItems.Count, publications.Count);
                }

                // Apply BaseFolder filter only when not scoped by parentId (no ProjectId). When parentId scoped, show all children.
                if (string.IsNullOrWhiteSpace(_client.Settings.ProjectId) && !string.IsNullOrWhiteSpace(_client.Settings.BaseFolder))
                {
                    // Kept only so the log can show the count before and after filtering.
                    var beforeFilter = publications.Count;
                    var baseFolder = _client.Settings.BaseFolder.Trim();
                    publications = publications.Where(p =>
                    {
                        // Matching is by id prefix, case-insensitive: with BaseFolder "docs", the
                        // ids "docs", "Docs-en" and "docs_v2" match, while "docsx" and "docs.en"
                        // do not.
                        var matches = p.Id.Equals(baseFolder, StringComparison.OrdinalIgnoreCase) ||
                                     p.Id.StartsWith(baseFolder + "-", StringComparison.OrdinalIgnoreCase) ||
                                     p.Id.StartsWith(baseFolder + "_", StringComparison.OrdinalIgnoreCase);
                        return matches;
                    }).ToList();
                    _logger.LogInformation("Filtered by BaseFolder '{BaseFolder}': {BeforeCount} -> {AfterCount} publications", baseFolder, beforeFilter, publications.Count);
                }

                // Each item is mapped with the current AllowedFileTypes, so FileName and
                // ContentType agree with the format DownloadDocumentAsync will export.
                var documents = publications.Select(p => MapProjectToDocumentMetadata(p)).ToList();

                _logger.LogInformation("Retrieved {Count} publications from ClickHelp after filtering", documents.Count);
                return documents;
            }
            catch (HttpRequestException httpEx)
            {
                // Server and client errors are told apart only by whether the exception message
                // text contains 500, 502, 503 or 504; the choice changes the log level, and the
                // exception is rethrown either way.
                if (httpEx.Message.Contains("500") || httpEx.Message.Contains("502") || httpEx.Message.Contains("503") || httpEx.Message.Contains("504"))
                {
                    _logger.LogError(httpEx, "ClickHelp API server error while fetching publications for operator {OperatorId}. This is a transient error on their side - requests are automatically retried up to {MaxRetries} times.", operatorId, 3);
                }
                else
                {
                    _logger.LogWarning(httpEx, "ClickHelp API client error while fetching publications for operator {OperatorId}. This indicates an issue with the request configuration (e.g., invalid user login, API key, or endpoint).", operatorId);
                }
                // This clause must stay before the general Exception clause, since C# rejects a
                // catch already covered by an earlier one.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while getting available publications from ClickHelp for operator {OperatorId}", operatorId);
                throw;
            }
        }

        /// <summary>
        /// Runs the export in strict order: start the export task, wait for completion, check
        /// success, then download; each step needs the previous step's task key or output path.
        /// </summary>
        public async Task<Stream> DownloadDocumentAsync(
            string documentId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Downloading publication {PublicationId} from ClickHelp", documentId);

                // Choose export format: when AllowedFileTypes contains "WebHelp" → WebHelp, otherwise PDF.
                var useWebHelpFormat = !string.IsNullOrWhiteSpace(_allowedFileTypes) &&
                    _allowedFileTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Any(t => t.Equals("WebHelp", StringComparison.OrdinalIgnoreCase));
                // The same WebHelp test is used in MapProjectToDocumentMetadata; changing the rule
                // in only one place would make the listed file name disagree with the downloaded
                // content.
                var exportFormat = useWebHelpFormat ? "WebHelp" : "Pdf";
                var fileExtension = useWebHelpFormat ? "zip" : "pdf";
                // Unique file name per export run (timestamp).
                var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                // Example: documentId "guide-en", PDF format and BaseFolder "/team/" give
                // "Storage/team/exports/guide-en-{timestamp}.pdf", the timestamp having one-second
                // resolution.
                var storagePath = BuildStoragePath($"exports/{documentId}-{timestamp}.{fileExtension}");
                _logger.LogInformation("Using storage path: {StoragePath}, format: {Format} (BaseFolder: {BaseFolder})",
                    storagePath, exportFormat, _client.Settings.BaseFolder ?? "(none)");

                // OutputFileName carries the full storage path, and the download below reads this
                // same property back, so export target and download source cannot drift apart.
                var exportRequest = new ClickHelpExportRequest
                {
                    Format = exportFormat,
                    OutputFileName = storagePath,
                    ExportPresetName = "Default"
                };

                var exportResponse = await _client.InitiateExportAsync(documentId, exportRequest, cancellationToken);
                // The task key returned here is the only handle used to poll for completion.
                var taskId = exportResponse.TaskKey;
                _logger.LogInformation("Export task {TaskId} created for publication {PublicationId} (format: {Format})", taskId, documentId, exportFormat);

                // Wait for export to complete
                var completedTask = await _client.WaitForExportCompletionAsync(taskId, cancellationToken);

                // A null IsSucceeded counts as failure just like false, so only an explicit
                // success proceeds to download.
                if (completedTask.IsSucceeded != true)
                {
                    // A missing status text becomes "Unknown error" so the exception message is
                    // never blank.
                    var errorMessage = completedTask.StatusText ?? "Unknown error";
                    throw new InvalidOperationException($"Export failed for publication {documentId}: {errorMessage}");
                }

                _logger.LogInformation("Export task {TaskId} completed, downloading {Format} from storage", taskId, exportFormat);

                // Download the file using the same path as export
                var stream = await _client.DownloadFromStorageAsync(exportRequest.OutputFileName, cancellationToken);
                // The stream is returned as obtained; disposing it is left to the caller.
                return stream;
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "ClickHelp API error while downloading publication {PublicationId}. This may be a transient server error.", documentId);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while downloading publication {PublicationId} from ClickHelp", documentId);
                throw;
            }
        }

        /// <summary>
        /// Repeats the listing's selection rules, then keeps only items whose modification time is
        /// later than lastSync; deleted items are not reported.
        /// </summary>
        public async Task<SyncResult> CheckForUpdatesAsync(
            string operatorId,
            DateTime lastSync,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Checking for updates in ClickHelp publications since {LastSync} for operator {OperatorId}", lastSync, operatorId);

                // Returned empty when the scoped project is missing, giving zero updates instead
                // of an error.
                var result = new SyncResult();

                List<ClickHelpProject> allItems;

                if (!string.IsNullOrWhiteSpace(_client.Settings.ProjectId))
                {
                    // Trimmed for the same reason as in the listing, so both paths resolve the
                    // same project.
                    var projectId = _client.Settings.ProjectId.Trim();
                    // Only checked for null here; its contents are not used.
                    var scopedProject = await _client.GetProjectAsync(projectId, cancellationToken);
                    if (scopedProject == null)
                    {
                        _logger.LogWarning("ClickHelp project {ProjectId} not found for CheckForUpdates. Returning no updates.", projectId);
                        return result;
                    }
                    // Same two-stage lookup as the listing: parentId query first, then the full
                    // list filtered by ParentId or SourceProjectId, both case-insensitive.
                    allItems = await _client.GetProjectsAsync(parentId: projectId, cancellationToken);
                    // An empty parentId result triggers the second full-list request, so a project
                    // without children costs three calls.
                    if (allItems.Count == 0)
                    {
                        allItems = (await _client.GetProjectsAsync(parentId: null, cancellationToken))
                            .Where(p =>
                                string.Equals(p.ParentId, projectId, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(p.SourceProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                    }
                }
                else
                {
                    // Unscoped: the root list, narrowed below by IsPublication and BaseFolder.
                    allItems = await _client.GetProjectsAsync(parentId: null, cancellationToken);
                }
                List<ClickHelpProject> publications;
                // Scoped items are taken without the IsPublication filter, matching the listing so
                // a document seen there can also be reported here.
                if (!string.IsNullOrWhiteSpace(_client.Settings.ProjectId))
                {
                    publications = allItems.ToList();
                }
                else
                {
                    // Only in the root listing do non-publication items need removing.
                    publications = allItems.Where(p => p.IsPublication).ToList();
                }

                // Apply BaseFolder filter only if ProjectId is not specified
                if (string.IsNullOrWhiteSpace(_client.Settings.ProjectId) && !string.IsNullOrWhiteSpace(_client.Settings.BaseFolder))
                {
                    // Trimmed so stored spaces do not block the prefix match.
                    var baseFolder = _client.Settings.BaseFolder.Trim();
                    // Same prefix rule as the listing: exact id, or id starting with BaseFolder
                    // plus "-" or "_", case-insensitive.
                    publications = publications.Where(p =>
                        p.Id.Equals(baseFolder, StringComparison.OrdinalIgnoreCase) ||
                        p.Id.StartsWith(baseFolder + "-", StringComparison.OrdinalIgnoreCase) ||
                        p.Id.StartsWith(baseFolder + "_", StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // ModifiedOn, or CreatedOn when it is missing, is compared with a strict greater-than.
                // Publications with neither date are never reported, and one changed exactly at lastSync is skipped.
                var updatedPublications = publications
                    .Where(p => (p.ModifiedOn ?? p.CreatedOn) > lastSync)
                    .Select(p => MapProjectToDocumentMetadata(p))
                    .ToList();

                // Only UpdatedDocuments is filled; the result carries no deletions.
                result.UpdatedDocuments.AddRange(updatedPublications);
                // TotalCount counts the updated items alone, not every publication examined.
                result.TotalCount = updatedPublications.Count;

                _logger.LogInformation("Found {Count} updated publications in ClickHelp", result.UpdatedDocuments.Count);
                return result;
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "ClickHelp API error while checking for updates since {LastSync} for operator {OperatorId}", lastSync, operatorId);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while checking for updates in ClickHelp publications for operator {OperatorId}", operatorId);
                throw;
            }
        }

        /// <summary>
        /// Never throws: every exception, cancellation included, is turned into a failure result,
        /// with HTTP_ERROR for HttpRequestException and UNKNOWN_ERROR for anything else.
        /// </summary>
        public async Task<ConnectionValidationResult> ValidateConnectionAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Validating ClickHelp connection");

                // A false return without an exception becomes the CONNECTION_FAILED result below.
                var isValid = await _client.TestConnectionAsync(cancellationToken);

                if (isValid)
                {
                    _logger.LogInformation("ClickHelp connection validated successfully");
                    return ConnectionValidationResult.Success();
                }

                _logger.LogWarning("ClickHelp connection validation failed");
                return ConnectionValidationResult.Failure("Failed to connect to ClickHelp API", "CONNECTION_FAILED");
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "HTTP error during ClickHelp connection validation");
                // The exception message is passed straight into the failure text shown to the
                // caller.
                return ConnectionValidationResult.Failure($"HTTP error: {httpEx.Message}", "HTTP_ERROR");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during ClickHelp connection validation");
                // This clause also catches OperationCanceledException, so a cancelled check is
                // reported as UNKNOWN_ERROR.
                return ConnectionValidationResult.Failure($"Unexpected error: {ex.Message}", "UNKNOWN_ERROR");
            }
        }

        private DocumentMetadata MapPublicationToDocumentMetadata(ClickHelpPublication publication)
        {
            var title = publication.Title ?? publication.Id ?? "Untitled";

            return new DocumentMetadata
            {
                ExternalId = publication.Id,
                Title = title,
                FileName = $"{publication.Id}.pdf",
                ContentType = "application/pdf",
                FileSize = 0,
                FolderPath = publication.ParentId,
                FolderName = publication.ParentUrl,
                LastModified = publication.CreatedOn,
                Checksum = null,
                DownloadUrl = publication.FullUrl ?? publication.Url,
                Metadata = new Dictionary<string, string>
                {
                    { "PublicationId", publication.Id },
                    { "Url", publication.Url },
                    { "FullUrl", publication.FullUrl ?? string.Empty },
                    { "ParentId", publication.ParentId ?? string.Empty },
                    { "ParentUrl", publication.ParentUrl ?? string.Empty },
                    { "Visibility", publication.Visibility ?? string.Empty }
                }
            };
        }

        /// <summary>
        /// Turns one project item into DocumentMetadata; size and checksum are not known from the
        /// listing, so they are set to 0 and null.
        /// </summary>
        private DocumentMetadata MapProjectToDocumentMetadata(ClickHelpProject project)
        {
            // Name is preferred over Title, then the id, then "Untitled"; an item with both Name
            // and Title null uses its id as the title.
            var title = project.Name ?? project.Title ?? project.Id ?? "Untitled";
            // SourceProjectId wins over ParentId, and the result fills both FolderPath and
            // FolderName.
            var parentId = project.SourceProjectId ?? project.ParentId;

            // Parses AllowedFileTypes with trimmed, non-empty entries and a whole-entry
            // case-insensitive comparison: "Pdf, webhelp" selects WebHelp, while "WebHelpX" does
            // not.
            var useWebHelpFormat = !string.IsNullOrWhiteSpace(_allowedFileTypes) &&
                _allowedFileTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Any(t => t.Equals("WebHelp", StringComparison.OrdinalIgnoreCase));
            // The extension here must match the one DownloadDocumentAsync uses, .zip for WebHelp
            // and .pdf otherwise.
            var fileName = useWebHelpFormat ? $"{project.Id}.zip" : $"{project.Id}.pdf";
            var contentType = useWebHelpFormat ? "application/zip" : "application/pdf";

            // LastModified falls back from ModifiedOn to CreatedOn to DateTime.MinValue, and
            // DownloadUrl from FullUrl to Url to PublicUrl to an empty string, so neither is ever
            // null.
            return new DocumentMetadata
            {
                ExternalId = project.Id,
                Title = title,
                FileName = fileName,
                ContentType = contentType,
                FileSize = 0,
                FolderPath = parentId,
                FolderName = parentId,
                LastModified = project.ModifiedOn ?? project.CreatedOn ?? DateTime.MinValue,
                Checksum = null,
                DownloadUrl = project.FullUrl ?? project.Url ?? project.PublicUrl ?? string.Empty,
                Metadata = new Dictionary<string, string>
                {
                    { "PublicationId", project.Id },
                    { "SourceProjectId", project.SourceProjectId ?? string.Empty },
                    { "IsPublished", project.IsPublished.ToString() },
                    { "Language", project.Language ?? string.Empty },
                    { "Version", project.Version ?? string.Empty }
                }
            };
        }

        /// <summary>
        /// Builds the storage path used for both export and download, always prefixed with
        /// "Storage/".
        /// </summary>
        private string BuildStoragePath(string relativePath)
        {
            // Strips only leading and trailing slashes, so "/exports/a.pdf/" becomes
            // "exports/a.pdf" while inner slashes remain.
            var normalizedPath = relativePath.TrimStart('/').TrimEnd('/');
            // A whitespace-only BaseFolder counts as absent, so no empty segment is inserted.
            if (!string.IsNullOrWhiteSpace(_client.Settings.BaseFolder))
            {
                var baseFolder = _client.Settings.BaseFolder.TrimStart('/').TrimEnd('/');
                var combinedPath = $"{baseFolder}/{normalizedPath}";
                // Example: BaseFolder "/team/" and "exports/x.pdf" give
                // "Storage/team/exports/x.pdf".
                return $"Storage/{combinedPath}";
            }
            // Without a BaseFolder the relative path sits directly under "Storage/".
            return $"Storage/{normalizedPath}";
        }

        private static string MaskSensitiveValue(string? value)
        {
            // Null and empty values both become "(null)", so the two cases look the same in logs.
            if (string.IsNullOrEmpty(value))
                return "(null)";

            // Short values are fully hidden, since showing four characters from each end would
            // reveal all of an eight-character value.
            if (value.Length <= 8)
                return "****";

            // Keeps the first and last four characters: "abcdefghij" becomes "abcd...ghij".
            return value.Substring(0, 4) + "..." + value.Substring(value.Length - 4);
        }
    }
