using Task = System.Threading.Tasks.Task;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Service responsible for orchestrating document synchronization operations.
/// </summary>
public interface IDocumentSyncService : ITransientService
{
    /// <summary>
    /// Executes a complete document synchronization process for a given integration.
    /// </summary>
    /// <param name="integrationId">The ID of the document integration to sync</param>
    /// <param name="syncType">The type of sync (Manual, Scheduled, Incremental, Full)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Sync execution results</returns>
    Task<SyncExecutionResult> ExecuteSyncAsync(Guid integrationId, string syncType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes file changes (added, updated, deleted) and updates the database accordingly.
    /// </summary>
    /// <param name="integration">The document integration</param>
    /// <param name="remoteDocuments">Documents from the remote source</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>File changes summary</returns>
    Task<FileChanges> ProcessFileChangesAsync(DocumentIntegration integration, List<DocumentMetadata> remoteDocuments, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a document and stores it in the local file system.
    /// </summary>
    /// <param name="integrationId">The integration ID</param>
    /// <param name="document">Document metadata</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Information about the stored file</returns>
    Task<StoredFileInfo> DownloadAndStoreFileAsync(Guid integrationId, DocumentMetadata document, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the file index with all synced documents.
    /// </summary>
    /// <param name="integrationId">The integration ID</param>
    /// <param name="folderId">The root folder ID</param>
    /// <param name="changes">Changes to apply to the index</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task UpdateFileIndexAsync(Guid integrationId, Guid folderId, FileChanges changes, CancellationToken cancellationToken = default);
}
