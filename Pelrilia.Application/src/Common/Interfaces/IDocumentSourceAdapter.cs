using Task = System.Threading.Tasks.Task;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Interface for document source adapters that handle different external document sources.
/// Each adapter implementation handles a specific source type (e.g., iFly, Jotform).
/// </summary>
public interface IDocumentSourceAdapter
{
    /// <summary>
    /// Gets the provider name for this adapter (e.g., "iFly", "Jotform")
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Gets all available documents for a specific operator.
    /// </summary>
    /// <param name="operatorId">The operator ID to fetch documents for</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of document metadata available for this operator</returns>
    Task<List<DocumentMetadata>> GetAvailableDocumentsAsync(string operatorId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a specific document and returns it as a stream.
    /// </summary>
    /// <param name="documentId">The unique identifier of the document to download</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Document stream for content retrieval</returns>
    Task<Stream> DownloadDocumentAsync(string documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks for updated or new documents since the last sync time.
    /// </summary>
    /// <param name="operatorId">The operator ID to check for updates</param>
    /// <param name="lastSync">Last synchronization timestamp</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of documents that have been added or updated since last sync</returns>
    Task<SyncResult> CheckForUpdatesAsync(string operatorId, DateTime lastSync, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates the connection and credentials for the document source.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Connection status and any error messages</returns>
    Task<ConnectionValidationResult> ValidateConnectionAsync(CancellationToken cancellationToken = default);
}
