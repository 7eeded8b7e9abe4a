/*
 * Runs one document sync for an integration. It lists the remote documents through a source
 * adapter and compares them with the stored SyncedDocument rows to split them into new, updated
 * and removed files. New and changed files are then downloaded, uploaded to file storage and saved
 * in batches, and removed ones are marked deleted. Progress is kept in a DocumentSyncLog and a
 * SyncCheckpoint whose phase moves through Listing, New, Updated, Deleted and Completed. Before
 * the New, Updated and Deleted phases the stored log is read again, so a log set to Cancelled
 * elsewhere stops the run. A per-integration lock makes a second concurrent run return Skipped; a
 * failing file is only counted, while any other error ends the run with a categorized code.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Requests.Publication.PublicationCategories;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Services;

public class DocumentSyncService : IDocumentSyncService, ITransientService
{
    private readonly IRepository<DocumentIntegration> _integrationRepository;
    private readonly IRepository<DocumentIntegrationFolder> _folderRepository;
    private readonly IRepository<SyncedDocument> _documentRepository;
    private readonly IRepository<RoleDocumentAccess> _roleDocumentAccessRepository;
    private readonly IRepository<PublicationCategory> _publicationCategoryRepository;
    private readonly IRepository<DocumentSyncLog> _syncLogRepository;
    private readonly IRepository<SyncCheckpoint> _checkpointRepository;
    private readonly IDocumentSourceAdapterFactory _adapterFactory;
    private readonly IFileStorageService _fileStorage;
    private readonly IRateLimiter _rateLimiter;
    private readonly ISyncLockService _syncLockService;
    private readonly ITransactionManager _transactionManager;
    private readonly IOperatorDefaultRoleService _operatorDefaultRoleService;
    private readonly IBackgroundJobTenantSetter _tenantSetter;
    /// <summary>
    /// Read once from options: MaxFileSizeBytes (0 or less turns the size check off), BatchSize,
    /// BatchDelayMs and CheckpointUpdateInterval are all used below.
    /// </summary>
    private readonly SyncSettings _settings;
    /// <summary>
    /// Set only when the service runs inside a Hangfire job; its background job id is then stored
    /// on the sync log.
    /// </summary>
    private readonly PerformContext? _performContext;
    /// <summary>
    /// Optional; when it is null, a successful sync sends no completion notification.
    /// </summary>
    private readonly IDocumentSyncNotificationService? _documentSyncNotificationService;
    private readonly ILogger<DocumentSyncService> _logger;

    public DocumentSyncService(
        IRepository<DocumentIntegration> integrationRepository,
        IRepository<DocumentIntegrationFolder> folderRepository,
        IRepository<SyncedDocument> documentRepository,
        IRepository<RoleDocumentAccess> roleDocumentAccessRepository,
        IRepository<PublicationCategory> publicationCategoryRepository,
        IRepository<DocumentSyncLog> syncLogRepository,
        IRepository<SyncCheckpoint> checkpointRepository,
        IDocumentSourceAdapterFactory adapterFactory,
        IFileStorageService fileStorage,
        IRateLimiter rateLimiter,
        ISyncLockService syncLockService,
        ITransactionManager transactionManager,
        IOperatorDefaultRoleService operatorDefaultRoleService,
        IBackgroundJobTenantSetter tenantSetter,
        IOptions<SyncSettings> settings,
        PerformContext? performContext = null,
        IDocumentSyncNotificationService? documentSyncNotificationService = null,
        ILogger<DocumentSyncService>? logger = null)
    {
        _integrationRepository = integrationRepository;
        _folderRepository = folderRepository;
        _documentRepository = documentRepository;
        _roleDocumentAccessRepository = roleDocumentAccessRepository;
        _publicationCategoryRepository = publicationCategoryRepository;
        _syncLogRepository = syncLogRepository;
        _checkpointRepository = checkpointRepository;
        _adapterFactory = adapterFactory;
        _fileStorage = fileStorage;
        _rateLimiter = rateLimiter;
        _syncLockService = syncLockService;
        _transactionManager = transactionManager;
        _operatorDefaultRoleService = operatorDefaultRoleService;
        _tenantSetter = tenantSetter;
        _settings = settings.Value;
        _performContext = performContext;
        _documentSyncNotificationService = documentSyncNotificationService;
        _logger = logger!;
    }

    /// <summary>
    /// One sync of the integration through its adapter: new and changed files are stored, files
    /// gone from the source are marked deleted. It runs in Hangfire jobs, so the integration's own
    /// tenant is set for what it stores. A failure or cancel ends in the sync log and the result;
    /// only a missing integration throws.
    /// </summary>
    public async Task<SyncExecutionResult> ExecuteSyncAsync(Guid integrationId, string syncType, CancellationToken cancellationToken = default)
    {
        // Loaded only to learn the tenant; the tenant is set before the tracked load below, so
        // that load already runs with it. When nothing is found here, a null tenant is passed on.
        var found = await _integrationRepository.FirstOrDefaultAsync(new GetDocumentIntegrationForSyncSpecification(integrationId), cancellationToken);
        _tenantSetter.SetTenantId(found?.TenantId);
        // The tracked instance, which DownloadAndStoreFileAsync gets too; a deleted one is not found.
        var integration = await _integrationRepository.GetByIdAsync(integrationId, cancellationToken)
            ?? throw new InvalidOperationException($"Integration {integrationId} not found");

        // Null means the lock for this integration is held elsewhere; the result then carries only
        // Status Skipped, no sync log or checkpoint is written and the integration is not updated.
        var syncLock = await _syncLockService.TryAcquireAsync(integrationId, cancellationToken);
        if (syncLock == null)
        {
            _logger.LogWarning("A sync of integration {IntegrationId} is already running", integrationId);
            return new SyncExecutionResult { Status = "Skipped" };
        }

        // Its Status and ErrorMessage at the end of the run are what the returned result reports.
        var syncLog = new DocumentSyncLog(integrationId, syncType, "Started", DateTime.UtcNow);
        if (_performContext != null)
        {
            syncLog.SetJobId(_performContext.BackgroundJob.Id);
        }

        // The log's Id is read before the log is saved; the checkpoint below is keyed by the same
        // Id.
        var result = new SyncExecutionResult { SyncLogId = syncLog.Id };
        // Released before the end is written to the log, so whoever sees that end can start the next sync.
        await using (syncLock)
        {
            await _syncLogRepository.AddAsync(syncLog, cancellationToken);
            // Saved before the adapter is called, so a run that fails while listing still leaves a
            // checkpoint in phase Listing with zero processed.
            var checkpoint = new SyncCheckpoint(syncLog.Id, "Listing", 0);
            await _checkpointRepository.AddAsync(checkpoint, cancellationToken);

            try
            {
                // A listing error is not tied to one file, so it fails the whole run through the
                // catch below; the operator id is passed as a string.
                var remoteDocuments = await _adapterFactory.CreateAdapter(integration)
                    .GetAvailableDocumentsAsync(integration.OperatorId.ToString(), cancellationToken);
                var changes = await ProcessFileChangesAsync(integration, remoteDocuments, cancellationToken);
                // New documents of this run go into the integration's default folder, which is
                // created on the first sync.
                var folder = await GetOrCreateDefaultFolderAsync(integrationId, cancellationToken);

                await StartPhaseAsync(syncLog, checkpoint, "New", cancellationToken);
                // true marks this phase as new: each file becomes a fresh SyncedDocument with the
                // default publication category.
                var added = await ProcessFilesInBatchesAsync(changes.NewFiles, integration, folder.Id, integrationId, checkpoint, true, cancellationToken);
                // Only ids added in this run get default-role access; updated documents keep the
                // access they already have.
                await AssignNewDocumentsToDefaultRoleAsync(integration, added.DocumentIds, cancellationToken);

                await StartPhaseAsync(syncLog, checkpoint, "Updated", cancellationToken);
                // false: each file is looked up by external id and updated in place; one that is
                // not found counts as failed.
                var updated = await ProcessFilesInBatchesAsync(changes.UpdatedFiles, integration, folder.Id, integrationId, checkpoint, false, cancellationToken);

                await StartPhaseAsync(syncLog, checkpoint, "Deleted", cancellationToken);
                var deletedIds = new List<Guid>();
                // DeletedFileIds hold internal document ids, not external ones.
                foreach (var id in changes.DeletedFileIds)
                {
                    var document = await _documentRepository.GetByIdAsync(id, cancellationToken);
                    // A document not found or already marked deleted is left out of the count and
                    // of the notification.
                    if (document is { IsDeleted: false })
                    {
                        await _documentRepository.UpdateAsync(document.MarkAsDeleted(), cancellationToken);
                        deletedIds.Add(id);
                    }
                }

                result.DocumentsAdded = added.ProcessedCount;
                result.DocumentsUpdated = updated.ProcessedCount;
                result.DocumentsDeleted = deletedIds.Count;
                // Files that failed in either batch phase are counted here, yet the run still
                // completes rather than failing.
                result.DocumentsFailed = added.SkippedCount + updated.SkippedCount;
                // Failures are not part of processed: 5 added, 2 updated, 1 deleted and 3 failed
                // give 8 processed.
                var processed = result.DocumentsAdded + result.DocumentsUpdated + result.DocumentsDeleted;
                syncLog.Complete(DateTime.UtcNow, processed, result.DocumentsAdded, result.DocumentsUpdated, result.DocumentsDeleted, result.DocumentsFailed);
                checkpoint.AdvancePhase("Completed", processed);
                await _checkpointRepository.UpdateAsync(checkpoint, cancellationToken);
                // The next sync time is now plus SyncIntervalMinutes (60 gives one hour later),
                // and the failure counter is reset to 0.
                integration.UpdateSyncStatus(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(integration.SyncIntervalMinutes), 0);

                // Reached only after a successful run; a cancelled or failed run sends no
                // notification.
                if (_documentSyncNotificationService != null)
                {
                    await _documentSyncNotificationService.NotifySyncCompletedAsync(
                        integration, added.DocumentIds, updated.DocumentIds, deletedIds, syncLog.Id, cancellationToken);
                }
            }
            catch (OperationCanceledException ex)
            {
                // Catches a cancel from the token and the one thrown when the stored log is
                // Cancelled; the failure counter and sync times stay as they were.
                syncLog.Cancel(DateTime.UtcNow, Shorten(ex.Message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sync of integration {IntegrationId} failed", integrationId);
                // Only an HttpRequestException gets a detailed category and code; any other error
                // is recorded as SYNC_ERROR: SYNC_FAILED.
                var (category, code) = ex is HttpRequestException httpEx ? CategorizeHttpError(httpEx) : ("SYNC_ERROR", "SYNC_FAILED");
                // All counts are written as zero, even when some files were stored before the
                // error.
                syncLog.Complete(DateTime.UtcNow, 0, 0, 0, 0, 0, Shorten(ex.Message), $"{category}: {code}");
                // The counter grows by one for each failed run until the next success resets it.
                integration.UpdateSyncStatus(failedAttempts: integration.FailedSyncAttempts + 1);
            }
        }

        // CancellationToken.None lets the final state be saved even when the run was cancelled
        // through the token.
        await _integrationRepository.UpdateAsync(integration, CancellationToken.None);
        await _syncLogRepository.UpdateAsync(syncLog, CancellationToken.None);
        result.Status = syncLog.Status;
        result.ErrorMessage = syncLog.ErrorMessage;
        return result;
    }

    /// <summary>
    /// The sync log keeps at most 1000 characters of an error.
    /// </summary>
    private static string Shorten(string message) => message.Length <= 1000 ? message : message[..1000];

    /// <summary>
    /// Checks for a cancel first, then saves the checkpoint in its new phase, so a cancelled run
    /// leaves the checkpoint at the last phase that really started.
    /// </summary>
    private async Task StartPhaseAsync(DocumentSyncLog syncLog, SyncCheckpoint checkpoint, string phase, CancellationToken cancellationToken)
    {
        await CheckForCancellationAsync(syncLog, cancellationToken);
        checkpoint.AdvancePhase(phase);
        await _checkpointRepository.UpdateAsync(checkpoint, cancellationToken);
    }

    /// <summary>
    /// Compares the listed documents with every stored document of the integration, matching
    /// external ids without regard to case. Only documents allowed by the integration's file types
    /// can become new or updated, but deletion is judged against the full remote list, so a
    /// document that is filtered out but still listed is not deleted. Stored documents missing from
    /// the list are returned by their internal Id.
    /// </summary>
    public async Task<FileChanges> ProcessFileChangesAsync(
        DocumentIntegration integration,
        List<DocumentMetadata> remoteDocuments,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var integrationId = integration.Id;
        var allowedFileTypes = integration.AllowedFileTypes;
        var changes = new FileChanges();

        var existingDocs = await _documentRepository.ListAsync(
            new GetSyncedDocumentsByIntegrationSpecification(integrationId),
            cancellationToken);

        // ToDictionary throws when two stored documents have external ids that differ only in
        // case, which ends the run through the catch in ExecuteSyncAsync.
        var existingDocsDict = existingDocs.ToDictionary(d => d.ExternalDocumentId, d => d, StringComparer.OrdinalIgnoreCase);
        // A set of every listed id, filtered or not; repeated ids in the listing collapse into one
        // entry.
        var remoteExternalIdsSet = new HashSet<string>(remoteDocuments.Select(d => d.ExternalId), StringComparer.OrdinalIgnoreCase);

        foreach (var doc in remoteDocuments)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!MatchesAllowedFileTypes(doc, allowedFileTypes))
            {
                continue;
            }

            if (!existingDocsDict.TryGetValue(doc.ExternalId, out var existingDoc))
            {
                changes.NewFiles.Add(doc);
            }
            else if (NormalizeToUtc(doc.LastModified) > existingDoc.ExternalUpdatedAt.AddSeconds(2))
            {
                // Updated only when the remote time is more than two seconds later: stored
                // 10:00:00 and remote 10:00:02 is unchanged, remote 10:00:03 is updated. An older
                // remote time never counts as a change.
                changes.UpdatedFiles.Add(doc);
            }
        }

        // Tested against every remote id, including those skipped by the file type filter above.
        var deletedDocs = existingDocs.Where(d => !remoteExternalIdsSet.Contains(d.ExternalDocumentId)).ToList();
        var deletedDocsList = deletedDocs.Select(d => d.Id).ToList();

        changes.DeletedFileIds.AddRange(deletedDocsList);

        _logger.LogInformation(
            "Detected changes - New: {New}, Updated: {Updated}, Deleted: {Deleted}",
            changes.NewFiles.Count, changes.UpdatedFiles.Count, changes.DeletedFileIds.Count);

        return changes;
    }

    /// <summary>
    /// Times of unspecified kind are taken to be UTC already and only relabelled, not shifted;
    /// Local times are converted with the machine's time zone.
    /// </summary>
    private static DateTime NormalizeToUtc(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc)
        {
            return value;
        }

        if (value.Kind == DateTimeKind.Local)
        {
            return value.ToUniversalTime();
        }

        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// The setting is a comma-separated list, and a blank list allows every document. A document
    /// passes when any token matches: URL accepts a document with a download URL, WebHelp accepts
    /// names containing webhelp or purehtml or a zip content type, and any other token is taken as
    /// an extension.
    /// </summary>
    private static bool MatchesAllowedFileTypes(DocumentMetadata doc, string allowedFileTypes)
    {
        if (string.IsNullOrWhiteSpace(allowedFileTypes))
        {
            return true;
        }

        var allowedTokens = allowedFileTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var fileName = doc.FileName ?? string.Empty;
        var contentType = doc.ContentType ?? string.Empty;

        foreach (var token in allowedTokens)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            if (token.Equals("URL", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(doc.DownloadUrl))
                {
                    return true;
                }

                continue;
            }

            if (token.Equals("WebHelp", StringComparison.OrdinalIgnoreCase))
            {
                if (fileName.IndexOf("webhelp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fileName.IndexOf("purehtml", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    contentType.Equals("application/zip", StringComparison.OrdinalIgnoreCase) ||
                    contentType.Equals("application/x-zip-compressed", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            // A token gets a leading dot when it has none, so pdf and .pdf both accept manual.PDF,
            // while doc accepts report.doc but not report.docx.
            var normalizedExtension = token.StartsWith(".", StringComparison.OrdinalIgnoreCase) ? token : "." + token;
            if (fileName.EndsWith(normalizedExtension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Falls back to the content type when the name lacks the extension; MatchesContentType
            // knows only bare tokens such as pdf, so a token written with a dot matches by name
            // alone.
            if (MatchesContentType(contentType, token))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a bare extension token to its MIME types; tokens outside the listed pdf, zip and Office
    /// types never match by content type.
    /// </summary>
    private static bool MatchesContentType(string contentType, string extensionToken)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return false;
        }

        var normalizedContentType = contentType.Trim();
        var normalizedToken = extensionToken.Trim().ToLowerInvariant();

        return normalizedToken switch
        {
            "pdf" => normalizedContentType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase),
            "zip" => normalizedContentType.Equals("application/zip", StringComparison.OrdinalIgnoreCase)
                || normalizedContentType.Equals("application/x-zip-compressed", StringComparison.OrdinalIgnoreCase),
            "doc" => normalizedContentType.Equals("application/msword", StringComparison.OrdinalIgnoreCase),
            "docx" => normalizedContentType.Equals("application/vnd.openxmlformats-officedocument.wordprocessingml.document", StringComparison.OrdinalIgnoreCase),
            "xls" => normalizedContentType.Equals("application/vnd.ms-excel", StringComparison.OrdinalIgnoreCase),
            "xlsx" => normalizedContentType.Equals("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", StringComparison.OrdinalIgnoreCase),
            "ppt" => normalizedContentType.Equals("application/vnd.ms-powerpoint", StringComparison.OrdinalIgnoreCase),
            "pptx" => normalizedContentType.Equals("application/vnd.openxmlformats-officedocument.presentationml.presentation", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Downloads one document through a fresh adapter, reads it fully into memory, hashes it and
    /// uploads it to file storage. The integration is loaded by id on every call. The size limit is
    /// checked before download and an empty download throws; when called from
    /// ProcessFilesInBatchesAsync, both errors only skip that file.
    /// </summary>
    public async Task<StoredFileInfo> DownloadAndStoreFileAsync(
        Guid integrationId,
        DocumentMetadata document,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var integration = await _integrationRepository.GetByIdAsync(integrationId, cancellationToken);
        if (integration == null)
        {
            throw new InvalidOperationException($"Integration {integrationId} not found");
        }

        // Uses the size reported by the listing, not the downloaded length, so a listing that
        // understates the size passes this check.
        if (_settings.MaxFileSizeBytes > 0 && document.FileSize > _settings.MaxFileSizeBytes)
        {
            throw new InvalidOperationException($"File {document.FileName} exceeds maximum size limit of {_settings.MaxFileSizeBytes} bytes. Actual size: {document.FileSize} bytes");
        }

        var downloadStream = await _adapterFactory.CreateAdapter(integration).DownloadDocumentAsync(document.ExternalId, cancellationToken);

        using (downloadStream)
        {
            using var memoryStream = new MemoryStream();
            await downloadStream.CopyToAsync(memoryStream, cancellationToken);
            memoryStream.Position = 0;

            // The whole file is held in memory; its byte length, not the listed size, becomes the
            // stored FileSize.
            var fileBytes = memoryStream.ToArray();
            if (fileBytes.Length == 0)
            {
                throw new InvalidOperationException($"Downloaded file {document.FileName} (ExternalId: {document.ExternalId}) is empty. Check that the source stream was fully read.");
            }

            // The checksum is the base64 form of the SHA-256 hash of the downloaded bytes.
            var checksum = Convert.ToBase64String(SHA256.HashData(fileBytes));

            // This composed path is used only when the upload returns no key.
            var storageKey = $"documents/{integration.OperatorId}/{integrationId}/{document.ExternalId}/{document.FileName}";

            var uploadRequest = new FileUploadRequest()
            {
                Name = document.FileName,
                Extension = Path.GetExtension(document.FileName),
                Data = Convert.ToBase64String(fileBytes),
            };

            // The bytes are sent as base64 data under the PublishingDocument file type.
            var fileStorageKey = await _fileStorage.UploadAsync<DocumentIntegration>(uploadRequest, FileType.PublishingDocument, cancellationToken);

            return new StoredFileInfo
            {
                StorageKey = fileStorageKey ?? storageKey,
                Checksum = checksum,
                FileSize = fileBytes.Length
            };
        }
    }

    public async Task UpdateFileIndexAsync(
        Guid integrationId,
        Guid folderId,
        FileChanges changes,
        CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the integration's default folder, adding a new one built from root, Root and / when
    /// the specification finds none.
    /// </summary>
    private async Task<DocumentIntegrationFolder> GetOrCreateDefaultFolderAsync(Guid integrationId, CancellationToken cancellationToken)
    {
        var folder = await _folderRepository.FirstOrDefaultAsync(
            new GetDefaultFolderSpecification(integrationId),
            cancellationToken);

        if (folder == null)
        {
            folder = new DocumentIntegrationFolder(integrationId, "root", "Root", "/", null);
            await _folderRepository.AddAsync(folder, cancellationToken);
        }

        return folder;
    }

    /// <summary>
    /// Works through one phase's files in groups of BatchSize, one file at a time, waiting on the
    /// provider's rate limiter before each. A file's error is logged and counted as skipped, so the
    /// rest go on. The token is checked before each file outside the per-file try, so a cancel
    /// stops the phase there. Returns the processed and skipped counts and the ids of documents
    /// added or updated.
    /// </summary>
    private async Task<(int ProcessedCount, int SkippedCount, List<Guid> DocumentIds)> ProcessFilesInBatchesAsync(
        List<DocumentMetadata> files,
        DocumentIntegration integration,
        Guid folderId,
        Guid integrationId,
        SyncCheckpoint checkpoint,
        bool isNew,
        CancellationToken cancellationToken)
    {
        var processedCount = 0;
        var skippedCount = 0;
        var documentIds = new List<Guid>();
        Guid? defaultPublicationCategoryId = null;

        // Only the new phase needs a category, and it is resolved once per phase before any
        // download.
        if (isNew)
        {
            defaultPublicationCategoryId = await GetOrCreateDefaultPublicationCategoryIdAsync(
                integration,
                integrationId,
                cancellationToken);
        }

        // Files are grouped by index divided by BatchSize: with 10, 25 files give batches of 10,
        // 10 and 5.
        var batches = files
            .Select((doc, index) => new { doc, index })
            .GroupBy(x => x.index / _settings.BatchSize)
            .Select(g => g.Select(x => x.doc).ToList());

        foreach (var batch in batches)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fileType = isNew ? "new" : "updated";
            _logger.LogInformation("Processing batch of {Count} {FileType} files (checkpoint: {Processed}/{Total})",
                batch.Count, fileType, processedCount, files.Count);

            foreach (var doc in batch)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // The wait is per provider, so updates count against the limit as much as new
                    // files do.
                    await _rateLimiter.WaitIfNeededAsync(integration.Provider, cancellationToken);

                    if (isNew)
                    {
                        var fileInfo = await DownloadAndStoreFileAsync(integrationId, doc, cancellationToken);

                        var syncedDoc = new SyncedDocument(
                            integrationId,
                            folderId,
                            doc.ExternalId,
                            doc.Title,
                            doc.FileName,
                            doc.ContentType,
                            fileInfo.FileSize,
                            fileInfo.StorageKey,
                            fileInfo.Checksum,
                            doc.LastModified,
                            true,
                            defaultPublicationCategoryId);

                        await _documentRepository.AddAsync(syncedDoc, cancellationToken);
                        documentIds.Add(syncedDoc.Id);

                        _logger.LogInformation("Added new document: {FileName}", doc.FileName);
                    }
                    else
                    {
                        // Looked up again by external id instead of being taken from change
                        // detection, so a document removed meanwhile is skipped.
                        var syncedDoc = await _documentRepository.FirstOrDefaultAsync(
                            new GetSyncedDocumentByExternalIdSpecification(integrationId, doc.ExternalId),
                            cancellationToken);

                        if (syncedDoc != null)
                        {
                            // The download happens only once the stored document is found, so a
                            // missing one costs no transfer.
                            var fileInfo = await DownloadAndStoreFileAsync(integrationId, doc, cancellationToken);

                            syncedDoc.Update(doc.Title, doc.FileName, doc.ContentType,
                                fileInfo.FileSize, fileInfo.StorageKey, fileInfo.Checksum, doc.LastModified);

                            // An updated document is enabled for mobile again, even if it had been
                            // switched off.
                            if (!syncedDoc.IsEnabledForMobile)
                            {
                                syncedDoc.SetEnabledForMobile(true);
                            }

                            await _documentRepository.UpdateAsync(syncedDoc, cancellationToken);
                            documentIds.Add(syncedDoc.Id);

                            _logger.LogInformation("Updated document: {FileName}", doc.FileName);
                        }
                        else
                        {
                            _logger.LogWarning("Document {ExternalId} marked as updated but not found in database", doc.ExternalId);
                            skippedCount++;
                            // continue jumps past the processed count, so a missing document is
                            // counted as skipped only.
                            continue;
                        }
                    }

                    processedCount++;

                    // Progress is saved every CheckpointUpdateInterval processed files; with 20 it
                    // is saved at 20, 40 and 60, and skipped files do not move the count.
                    if (processedCount % _settings.CheckpointUpdateInterval == 0)
                    {
                        checkpoint.UpdateProgress(processedCount);
                        await _checkpointRepository.UpdateAsync(checkpoint, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to process {FileType} document: {FileName}", fileType, doc.FileName);
                    // Any failure here, the size limit and an empty download included, skips only
                    // this file.
                    skippedCount++;
                }
            }

            // The delay follows only a full batch, so the final 5 of 25 files with BatchSize 10
            // get no delay, while a full last batch still waits.
            if (batch.Count == _settings.BatchSize && _settings.BatchDelayMs > 0)
            {
                await Task.Delay(_settings.BatchDelayMs, cancellationToken);
            }
        }

        return (processedCount, skippedCount, documentIds);
    }

    /// <summary>
    /// Resolves the category given to new documents. It first looks for the operator's default
    /// category in the integration's tenant. When none exists, the first active category the
    /// specification returns is made default and saved. With no active category at all, a new one
    /// named General is created for the operator and integration.
    /// </summary>
    private async Task<Guid?> GetOrCreateDefaultPublicationCategoryIdAsync(
        DocumentIntegration integration,
        Guid integrationId,
        CancellationToken cancellationToken)
    {
        var defaultCategory = await _publicationCategoryRepository.FirstOrDefaultAsync(
            new GetDefaultPublicationCategoryByOperatorSpecification(
                integration.TenantId,
                integration.OperatorId),
            cancellationToken);

        if (defaultCategory != null)
        {
            return defaultCategory.Id;
        }

        var operatorCategories = await _publicationCategoryRepository.ListAsync(
            new GetPublicationCategoriesByOperatorSpecification(
                integration.TenantId,
                integration.OperatorId,
                activeOnly: true),
            cancellationToken);

        if (operatorCategories.Count > 0)
        {
            var fallbackCategory = operatorCategories[0];
            // Only the default flag is changed; the other values of the category stay as they are.
            fallbackCategory.Update(isDefault: true);
            await _publicationCategoryRepository.UpdateAsync(fallbackCategory, cancellationToken);

            _logger.LogInformation(
                "No default publication category found for integration {IntegrationId}. Promoted existing category {CategoryId} as default.",
                integrationId,
                fallbackCategory.Id);

            return fallbackCategory.Id;
        }

        var createdDefaultCategory = new PublicationCategory(
            integration.OperatorId,
            integrationId,
            "General",
            true,
            true);

        await _publicationCategoryRepository.AddAsync(createdDefaultCategory, cancellationToken);

        _logger.LogInformation(
            "No publication category found for integration {IntegrationId}. Created default category {CategoryId} (General).",
            integrationId,
            createdDefaultCategory.Id);

        return createdDefaultCategory.Id;
    }

    /// <summary>
    /// Grants the operator's default document role access to each newly added document, skipping
    /// those that already have it. Nothing happens when no documents were added, when the operator
    /// has no default role or role id, or when the integration has no tenant id.
    /// </summary>
    private async Task AssignNewDocumentsToDefaultRoleAsync(
        DocumentIntegration integration,
        IReadOnlyCollection<Guid> addedDocumentIds,
        CancellationToken cancellationToken)
    {
        if (addedDocumentIds.Count == 0)
        {
            return;
        }

        var defaultRole = await _operatorDefaultRoleService
            .GetDefaultRoleForDocumentMappingAsync(integration.OperatorId, cancellationToken)
            .ConfigureAwait(false);

        if (defaultRole is null || string.IsNullOrWhiteSpace(defaultRole.RoleId))
        {
            return;
        }

        var tenantId = integration.TenantId;
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            return;
        }

        // Duplicates are removed so that one document is not granted twice in the same call.
        var distinctIds = addedDocumentIds.Distinct().ToList();
        var existingAccess = await _roleDocumentAccessRepository.ListAsync(
            new RoleDocumentAccessByRoleAndDocumentsSpecification(
                defaultRole.RoleId,
                tenantId,
                distinctIds),
            cancellationToken).ConfigureAwait(false);

        // Documents that already have access for this role and tenant are left alone.
        var existingIds = existingAccess.Select(x => x.DocumentId).ToHashSet();
        foreach (var documentId in distinctIds.Where(id => !existingIds.Contains(id)))
        {
            // The tenant id is set from the integration on each new access row.
            var documentRoleAccess = new RoleDocumentAccess(defaultRole.RoleId, documentId)
            {
                TenantId = tenantId
            };

            await _roleDocumentAccessRepository.AddAsync(documentRoleAccess, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string ComputeChecksum(Stream stream)
    {
        using var sha256 = SHA256.Create();
        return Convert.ToBase64String(sha256.ComputeHash(stream));
    }

    /// <summary>
    /// Maps an HTTP failure to a category and code for the sync log. The status code is read by
    /// reflection from a StatusCode property, and any error while reading it is ignored. When a
    /// status is found it alone decides the result; otherwise the message text is searched.
    /// </summary>
    private static (string Category, string Code) CategorizeHttpError(HttpRequestException ex)
    {
        HttpStatusCode? statusCode = null;
        try
        {
            var statusCodeProperty = ex.GetType().GetProperty("StatusCode");
            if (statusCodeProperty != null)
            {
                var value = statusCodeProperty.GetValue(ex);
                if (value is HttpStatusCode httpStatusCode)
                {
                    statusCode = httpStatusCode;
                }
            }
        }
        catch
        {
        }

        if (statusCode.HasValue)
        {
            // A status not listed here, such as 408, gives NETWORK_ERROR: CONNECTION_FAILED, and
            // the message is not searched then.
            return statusCode.Value switch
            {
                HttpStatusCode.InternalServerError => ("API_SERVER_ERROR", "API_INTERNAL_SERVER_ERROR"),
                HttpStatusCode.BadGateway => ("API_SERVER_ERROR", "API_INTERNAL_SERVER_ERROR"),
                HttpStatusCode.ServiceUnavailable => ("API_SERVER_ERROR", "API_INTERNAL_SERVER_ERROR"),
                HttpStatusCode.GatewayTimeout => ("API_SERVER_ERROR", "API_INTERNAL_SERVER_ERROR"),
                HttpStatusCode.TooManyRequests => ("API_SERVER_ERROR", "API_RATE_LIMITED"),
                HttpStatusCode.Unauthorized => ("API_CLIENT_ERROR", "API_UNAUTHORIZED"),
                HttpStatusCode.Forbidden => ("API_CLIENT_ERROR", "API_FORBIDDEN"),
                HttpStatusCode.NotFound => ("API_CLIENT_ERROR", "API_NOT_FOUND"),
                HttpStatusCode.BadRequest => ("API_CLIENT_ERROR", "API_BAD_REQUEST"),
                _ => ("NETWORK_ERROR", "CONNECTION_FAILED")
            };
        }

        // The checks run in this order and the first hit wins, so a message with both 500 and 404
        // gives the server error. A number inside other text, such as an id containing 400, also
        // matches.
        var message = ex.Message ?? string.Empty;

        if (message.Contains("500", StringComparison.OrdinalIgnoreCase))
        {
            return ("API_SERVER_ERROR", "API_INTERNAL_SERVER_ERROR");
        }

        if (message.Contains("502", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("503", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("504", StringComparison.OrdinalIgnoreCase))
        {
            return ("API_SERVER_ERROR", "API_INTERNAL_SERVER_ERROR");
        }

        if (message.Contains("429", StringComparison.OrdinalIgnoreCase))
        {
            return ("API_SERVER_ERROR", "API_RATE_LIMITED");
        }

        if (message.Contains("401", StringComparison.OrdinalIgnoreCase))
        {
            return ("API_CLIENT_ERROR", "API_UNAUTHORIZED");
        }

        if (message.Contains("403", StringComparison.OrdinalIgnoreCase))
        {
            return ("API_CLIENT_ERROR", "API_FORBIDDEN");
        }

        if (message.Contains("404", StringComparison.OrdinalIgnoreCase))
        {
            return ("API_CLIENT_ERROR", "API_NOT_FOUND");
        }

        if (message.Contains("400", StringComparison.OrdinalIgnoreCase))
        {
            return ("API_CLIENT_ERROR", "API_BAD_REQUEST");
        }

        // Reached only when no status number appears anywhere in the message.
        if (message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return ("NETWORK_ERROR", "TIMEOUT");
        }

        if (message.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("network", StringComparison.OrdinalIgnoreCase))
        {
            return ("NETWORK_ERROR", "CONNECTION_FAILED");
        }

        // Any message that matches nothing is treated the same as a connection failure.
        return ("NETWORK_ERROR", "CONNECTION_FAILED");
    }

    /// <summary>
    /// Reads the stored sync log by id again; when its Status has been set to Cancelled elsewhere,
    /// it throws OperationCanceledException, which ExecuteSyncAsync records as a cancel. Only after
    /// that check is the token tested.
    /// </summary>
    private async Task CheckForCancellationAsync(DocumentSyncLog syncLog, CancellationToken cancellationToken)
    {
        var latestSyncLog = await _syncLogRepository.FirstOrDefaultAsync(new GetSyncLogByIdSpecification(syncLog.Id), cancellationToken);
        if (latestSyncLog != null && latestSyncLog.Status == "Cancelled")
        {
            _logger.LogInformation(
                "Sync log {SyncLogId} was cancelled, stopping sync execution",
                syncLog.Id);
            throw new OperationCanceledException("Sync was cancelled by user.");
        }

        cancellationToken.ThrowIfCancellationRequested();
    }
}
